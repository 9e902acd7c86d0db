/*
 * Keeps one account's settings and product images in step with cloud storage, and keeps a local
 * and uploaded record of runtime log messages. The settings coordinator turns file-watcher events
 * into a dirty flag and a due time. Its ProcessPendingAsync either runs a login-time
 * synchronization or uploads the current files, then reschedules itself. The log coordinator
 * queues records from any thread and drains them into daily log files, bounded in-memory lists and
 * per-hour counters, which it uploads every few minutes. Neither class runs a timer of its own, so
 * the caller must keep calling ProcessPendingAsync for any work to happen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Decides when settings and image files are pushed to the cloud, using two folder watchers and
    /// a schedule kept under one lock.
    /// </summary>
    internal sealed class ProductCloudSettingsCoordinator : IDisposable
    {
        private readonly Action<string> _log;
        private readonly FirebaseProductCloudSettingsClient _client = new FirebaseProductCloudSettingsClient();
        /// <summary>
        /// Watches only the top level of the account settings folder.
        /// </summary>
        private readonly FileSystemWatcher _settingsWatcher;
        /// <summary>
        /// Watches the product images folder including its subfolders.
        /// </summary>
        private readonly FileSystemWatcher _imagesWatcher;
        /// <summary>
        /// Guards every mutable field below, because watcher events arrive on other threads while
        /// ProcessPendingAsync runs.
        /// </summary>
        private readonly object _syncRoot = new object();
        private ProductAuthSession _session;
        private ProductCloudSettingsDocument _remote;
        /// <summary>
        /// While false, the next pass runs the login-time synchronization instead of a plain
        /// upload.
        /// </summary>
        private bool _bootstrapSucceeded;
        private bool _dirty;
        /// <summary>
        /// Set for the length of one pass so a second caller returns at once instead of running
        /// alongside it.
        /// </summary>
        private bool _syncing;
        private bool _disposed;
        /// <summary>
        /// Raised by each accepted file event; a pass compares it with the value it started with to
        /// learn whether files changed during the upload.
        /// </summary>
        private int _changeVersion;
        /// <summary>
        /// No pass starts before this time, which serves as both the debounce delay and the retry
        /// back-off.
        /// </summary>
        private DateTime _nextAttemptUtc;

        /// <summary>
        /// Takes the bootstrap result already stored on the session, so a login that synchronized
        /// successfully is not repeated here.
        /// </summary>
        internal ProductCloudSettingsCoordinator(ProductAuthSession session, Action<string> log)
        {
            _session = session ?? throw new ArgumentNullException("session");
            _log = log;
            ProductCloudSettingsBootstrapResult bootstrap = session.CloudSettingsBootstrap;
            _bootstrapSucceeded = bootstrap != null && bootstrap.Success;
            _remote = bootstrap != null ? bootstrap.RemoteDocument : null;
            string settingsRoot = ProductAccountStorageScope.Combine("AccountSettings");
            string imagesRoot = ProductAccountStorageScope.Combine("ProductImages");
            Directory.CreateDirectory(settingsRoot);
            Directory.CreateDirectory(imagesRoot);
            _settingsWatcher = CreateWatcher(settingsRoot, false);
            _imagesWatcher = CreateWatcher(imagesRoot, true);
            // Starting dirty makes the first due pass always run, either as an upload or as a
            // repeated bootstrap.
            _dirty = true;
            // A successful bootstrap is followed by an upload after 3 seconds; a failed or missing
            // one is retried after 30 seconds.
            _nextAttemptUtc = DateTime.UtcNow.AddSeconds(_bootstrapSucceeded ? 3 : 30);
        }

        internal void UpdateSession(ProductAuthSession session)
        {
            if (session == null) return;
            lock (_syncRoot) _session = session;
        }

        /// <summary>
        /// Copies the session, mode and change version under the lock, then does network work
        /// outside it, so file events can still be recorded during a slow request.
        /// </summary>
        internal async System.Threading.Tasks.Task ProcessPendingAsync()
        {
            ProductAuthSession session;
            bool bootstrap;
            int version;
            lock (_syncRoot)
            {
                // Returns quietly when disposed, already running, clean, or not yet due.
                if (_disposed || _syncing || !_dirty || DateTime.UtcNow < _nextAttemptUtc) return;
                _syncing = true;
                session = _session;
                bootstrap = !_bootstrapSucceeded;
                version = _changeVersion;
            }

            try
            {
                // Any request still pending after 60 seconds is cancelled, and the
                // OperationCanceledException is handled below as a one-minute retry.
                using (System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(60)))
                {
                    if (bootstrap)
                    {
                        ProductCloudSettingsBootstrapResult result = await _client.SynchronizeOnLoginAsync(session, cancellation.Token);
                        lock (_syncRoot)
                        {
                            _bootstrapSucceeded = result.Success;
                            _remote = result.RemoteDocument;
                            // A failed bootstrap stays dirty and is retried after 1 minute; a
                            // successful one clears the flag and waits 10 minutes unless a file
                            // event brings the time forward.
                            _dirty = !result.Success;
                            _nextAttemptUtc = DateTime.UtcNow.AddMinutes(result.Success ? 10 : 1);
                        }
                        if (!string.IsNullOrWhiteSpace(result.Message)) _log?.Invoke(result.Message);
                    }
                    else
                    {
                        string previousHash = _remote?.PayloadHash ?? "";
                        ProductCloudSettingsDocument document = await _client.UploadCurrentAsync(session, _remote, cancellation.Token);
                        // Compares hashes without regard to case, and a null document counts as an
                        // empty hash, so the log line appears only when the remote payload
                        // actually changed.
                        bool changed = !string.Equals(previousHash, document?.PayloadHash ?? "", StringComparison.OrdinalIgnoreCase);
                        lock (_syncRoot)
                        {
                            _remote = document;
                            // If the pass began at version 5 and two file events moved the counter
                            // to 7 meanwhile, the flag stays set and another upload follows after
                            // 3 seconds.
                            _dirty = _changeVersion != version;
                            _nextAttemptUtc = _dirty ? DateTime.UtcNow.AddSeconds(3) : DateTime.UtcNow.AddMinutes(10);
                        }
                        if (changed) _log?.Invoke("변경된 계정 설정과 등록 사진을 클라우드에 동기화했습니다.");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                ScheduleRetry("클라우드 설정 동기화 응답이 지연되어 1분 후 다시 시도합니다.");
            }
            catch (Exception ex)
            {
                ScheduleRetry("클라우드 설정 동기화 지연: " + ex.Message + " 1분 후 다시 시도합니다.");
            }
            finally
            {
                lock (_syncRoot) _syncing = false;
            }
        }

        /// <summary>
        /// Makes an attempt due now and runs one pass. The result is true only if nothing is left
        /// pending afterwards. If another pass was already running, this call returns at once and
        /// reports false.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> FlushPendingAsync()
        {
            lock (_syncRoot)
            {
                if (_disposed) return false;
                _dirty = true;
                _nextAttemptUtc = DateTime.UtcNow;
            }
            await ProcessPendingAsync();
            lock (_syncRoot) return !_dirty && !_syncing;
        }

        /// <summary>
        /// Sets the flag under the lock, so watcher events that arrive later are ignored. The
        /// watchers are released outside the lock.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_disposed) return;
                _disposed = true;
            }
            _settingsWatcher?.Dispose();
            _imagesWatcher?.Dispose();
        }

        /// <summary>
        /// All four event kinds use the same handler, because any create, change, delete or rename
        /// in the folder should lead to an upload.
        /// </summary>
        private FileSystemWatcher CreateWatcher(string path, bool includeSubdirectories)
        {
            FileSystemWatcher watcher = new FileSystemWatcher(path)
            {
                IncludeSubdirectories = includeSubdirectories,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                EnableRaisingEvents = true
            };
            watcher.Changed += OnLocalFileChanged;
            watcher.Created += OnLocalFileChanged;
            watcher.Deleted += OnLocalFileChanged;
            watcher.Renamed += OnLocalFileChanged;
            return watcher;
        }

        /// <summary>
        /// Each accepted event moves the due time to 3 seconds from now, so a burst of writes ends
        /// in one upload about 3 seconds after the last event.
        /// </summary>
        private void OnLocalFileChanged(object sender, FileSystemEventArgs e)
        {
            if (!IsSyncablePath(e.FullPath)) return;
            lock (_syncRoot)
            {
                if (_disposed) return;
                _dirty = true;
                _nextAttemptUtc = DateTime.UtcNow.AddSeconds(3);
                _changeVersion++;
            }
        }
        /// <summary>
        /// For renames the event path is the new name. The file counts if the policy allows its
        /// name or if it is a PNG or JPEG image.
        /// </summary>
        private static bool IsSyncablePath(string path)
        {
            string fileName = Path.GetFileName(path ?? "");
            if (ProductCloudSettingsFilePolicy.IsAllowed(fileName)) return true;
            // The extension is lower-cased, so ".JPG" and ".Jpeg" both match.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg";
        }

        /// <summary>
        /// Every failure leaves the work pending and waits one minute before the next attempt.
        /// </summary>
        private void ScheduleRetry(string message)
        {
            lock (_syncRoot)
            {
                _dirty = true;
                _nextAttemptUtc = DateTime.UtcNow.AddMinutes(1);
            }
            _log?.Invoke(message);
        }
    }
    /// <summary>
    /// One log line with its UTC time, the account it belongs to, and flags that decide where it is
    /// kept.
    /// </summary>
    internal sealed class ProductRuntimeLogRecord
    {
        internal DateTime TimestampUtc;
        internal int AccountIndex;
        internal string Message = "";
        internal bool Important;
        internal bool PersistDetailed = true;

        /// <summary>
        /// Adds the account part only when the index passes the policy check, and shows it
        /// one-based, so index 0 is shown as account 1. The time is local, to the second, in
        /// invariant format.
        /// </summary>
        internal string ToDisplayLine()
        {
            string accountPart = RegularAccountIndexPolicy.IsValid(AccountIndex)
                ? "계정 " + (AccountIndex + 1).ToString() + " · "
                : "";
            return TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) +
                " · " + accountPart + Message;
        }
    }

    /// <summary>
    /// Counters for one local hour and one account; HourKey uses the yyyyMMddHH pattern.
    /// </summary>
    internal sealed class ProductRuntimeHourlySummary
    {
        internal string HourKey = "";
        internal int AccountIndex;
        internal int RelistSuccessCount;
        internal int RelistFailureCount;
        internal int MemoryRestartCount;
        internal int AutoLoginSuccessCount;
        internal int VpnReconnectCount;
        internal int RecoverySuccessCount;
        internal int PremiumSuccessCount;
        internal int PremiumFailureCount;
        internal int TimeoutOrErrorCount;
        internal DateTime LastActivityUtc;
        internal DateTime LastSuccessUtc;
    }
    /// <summary>
    /// Holds owner, device and version identity alongside recent, important and hourly collections
    /// of the same shapes the log coordinator keeps.
    /// </summary>
    internal sealed class ProductRuntimeLogDocument
    {
        internal string DocumentId = "";
        internal string OwnerUid = "";
        internal string DisplayName = "";
        internal string DeviceId = "";
        internal string AppVersion = "";
        internal DateTime UpdatedAtUtc;
        internal List<ProductRuntimeLogRecord> Recent = new List<ProductRuntimeLogRecord>();
        internal List<ProductRuntimeLogRecord> Important = new List<ProductRuntimeLogRecord>();
        internal List<ProductRuntimeHourlySummary> Hourly = new List<ProductRuntimeHourlySummary>();
    }

    /// <summary>
    /// Buffers log messages and keeps three views of them: daily local files, bounded recent and
    /// important lists, and hourly counters that are saved to disk and uploaded.
    /// </summary>
    internal sealed class ProductRuntimeLogCoordinator : IDisposable
    {
        private const int MaximumRecentEntries = 240;
        private const int MaximumImportantEntries = 80;
        private const int MaximumHourlySummaryDays = 7;
        /// <summary>
        /// 30 MiB, or 31,457,280 bytes, is the cap for each daily log file.
        /// </summary>
        private const long MaximumLocalLogBytes = 30L * 1024L * 1024L;
        private readonly FirebaseProductRuntimeLogClient _client = new FirebaseProductRuntimeLogClient();
        /// <summary>
        /// Record may enqueue from any thread; records are only dequeued while _processGate is
        /// held.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<ProductRuntimeLogRecord> _pending = new System.Collections.Concurrent.ConcurrentQueue<ProductRuntimeLogRecord>();
        /// <summary>
        /// These three collections change only while _processGate is held, which also keeps them
        /// stable while the upload reads them.
        /// </summary>
        private readonly List<ProductRuntimeLogRecord> _recent = new List<ProductRuntimeLogRecord>();
        private readonly List<ProductRuntimeLogRecord> _important = new List<ProductRuntimeLogRecord>();
        /// <summary>
        /// Keys have the form "yyyyMMddHH|accountIndex", built in the same way wherever entries are
        /// added.
        /// </summary>
        private readonly Dictionary<string, ProductRuntimeHourlySummary> _hourly = new Dictionary<string, ProductRuntimeHourlySummary>(StringComparer.Ordinal);
        private readonly System.Threading.SemaphoreSlim _processGate = new System.Threading.SemaphoreSlim(1, 1);
        private ProductAuthSession _session;
        private bool _disposed;
        /// <summary>
        /// Starts due, so the first pass writes whatever has been queued.
        /// </summary>
        private DateTime _nextLocalFlushUtc = DateTime.UtcNow;
        /// <summary>
        /// The first upload waits 10 seconds after construction.
        /// </summary>
        private DateTime _nextServerUploadUtc = DateTime.UtcNow.AddSeconds(10);
        private static readonly TimeSpan ServerUploadInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan LocalFlushInterval = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Deletes week-old logs and reloads the saved hourly counters, so the counts carry over a
        /// restart.
        /// </summary>
        internal ProductRuntimeLogCoordinator(ProductAuthSession session)
        {
            _session = session ?? throw new ArgumentNullException("session");
            CleanupOldLocalLogs();
            LoadHourlySummaries();
        }

        internal void UpdateSession(ProductAuthSession session)
        {
            if (session != null)
            {
                _session = session;
            }
        }

        /// <summary>
        /// Never blocks. Blank messages, messages that are empty after normalizing, and calls after
        /// disposal are dropped. The flags are computed once, from the normalized text.
        /// </summary>
        internal void Record(string message, int accountIndex)
        {
            if (_disposed || string.IsNullOrWhiteSpace(message)) return;
            string normalized = NormalizeMessage(message);
            if (normalized.Length == 0) return;
            _pending.Enqueue(new ProductRuntimeLogRecord
            {
                TimestampUtc = DateTime.UtcNow,
                AccountIndex = accountIndex,
                Message = normalized,
                Important = IsImportant(normalized),
                PersistDetailed = ShouldPersistDetailed(normalized)
            });
        }

        /// <summary>
        /// WaitAsync(0) skips this pass when another pass or a flush holds the gate, instead of
        /// waiting for it. Local writes happen at most every 2 seconds and uploads every 5 minutes.
        /// </summary>
        internal async System.Threading.Tasks.Task ProcessPendingAsync()
        {
            if (_disposed || !await _processGate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                DateTime nowUtc = DateTime.UtcNow;
                if (nowUtc >= _nextLocalFlushUtc)
                {
                    List<ProductRuntimeLogRecord> drained = DrainPending();
                    if (drained.Count > 0)
                    {
                        await AppendLocalAsync(drained).ConfigureAwait(false);
                        MergeForServer(drained);
                    }
                    // The next flush is timed from when this pass started, not from when the file
                    // write ended.
                    _nextLocalFlushUtc = nowUtc.Add(LocalFlushInterval);
                }

                if (nowUtc >= _nextServerUploadUtc)
                {
                    try
                    {
                        // Saving first keeps the disk copy of the hourly counters at least as new
                        // as what is uploaded.
                        SaveHourlySummaries();
                        ProductAuthSession session = _session;
                        using (System.Threading.CancellationTokenSource timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15)))
                        {
                            await _client.UploadAsync(session, _recent, _important, _hourly.Values, timeout.Token).ConfigureAwait(false);
                            _nextServerUploadUtc = DateTime.UtcNow.Add(ServerUploadInterval);
                        }
                    }
                    catch
                    {
                        // Any failure, including the 15-second timeout, brings the next upload
                        // forward to one minute from now.
                        _nextServerUploadUtc = DateTime.UtcNow.Add(RetryInterval);
                    }
                }
            }
            finally
            {
                _processGate.Release();
            }
        }

        /// <summary>
        /// Unlike ProcessPendingAsync, this waits for the gate, so records queued before the call
        /// are written. It saves the counters but does not upload.
        /// </summary>
        internal async System.Threading.Tasks.Task FlushLocalAsync()
        {
            if (_disposed) return;
            await _processGate.WaitAsync().ConfigureAwait(false);
            try
            {
                List<ProductRuntimeLogRecord> drained = DrainPending();
                if (drained.Count > 0)
                {
                    await AppendLocalAsync(drained).ConfigureAwait(false);
                    MergeForServer(drained);
                    SaveHourlySummaries();
                }
            }
            finally
            {
                _processGate.Release();
            }
        }

        private List<ProductRuntimeLogRecord> DrainPending()
        {
            List<ProductRuntimeLogRecord> records = new List<ProductRuntimeLogRecord>();
            ProductRuntimeLogRecord record;
            while (_pending.TryDequeue(out record)) records.Add(record);
            return records;
        }

        /// <summary>
        /// Groups lines by local calendar day, so a batch that spans midnight is appended to two
        /// files. Records marked as not detailed are left out of the files.
        /// </summary>
        private static async System.Threading.Tasks.Task AppendLocalAsync(List<ProductRuntimeLogRecord> records)
        {
            if (records == null || records.Count == 0) return;
            Dictionary<string, StringBuilder> files = new Dictionary<string, StringBuilder>(StringComparer.OrdinalIgnoreCase);
            foreach (ProductRuntimeLogRecord record in records)
            {
                if (!record.PersistDetailed) continue;
                string fileName = record.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".log";
                if (!files.TryGetValue(fileName, out StringBuilder builder))
                {
                    builder = new StringBuilder();
                    files[fileName] = builder;
                }
                builder.AppendLine(record.ToDisplayLine());
            }

            // The file work runs on the thread pool. Each file is written as UTF-8 without a
            // byte-order mark and then trimmed to the size cap.
            await System.Threading.Tasks.Task.Run(delegate
            {
                string root = ProductAccountStorageScope.Combine("Logs");
                Directory.CreateDirectory(root);
                foreach (KeyValuePair<string, StringBuilder> item in files)
                {
                    string path = Path.Combine(root, item.Key);
                    File.AppendAllText(path, item.Value.ToString(), new UTF8Encoding(false));
                    TrimLogFileToMaximum(path, MaximumLocalLogBytes);
                }
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Every record updates the hourly counters, even routine ones left out of the detailed
        /// lists.
        /// </summary>
        private void MergeForServer(List<ProductRuntimeLogRecord> records)
        {
            foreach (ProductRuntimeLogRecord record in records)
            {
                MergeHourlySummary(record);
                if (!record.PersistDetailed) continue;
                _recent.Add(record);
                if (record.Important) _important.Add(record);
            }
            // Trimming drops the oldest records from the front; for example, 250 recent records
            // lose the first 10.
            TrimToMaximum(_recent, MaximumRecentEntries);
            TrimToMaximum(_important, MaximumImportantEntries);
            TrimHourlySummaries();
        }

        private static void TrimToMaximum(List<ProductRuntimeLogRecord> records, int maximum)
        {
            int excess = records.Count - maximum;
            if (excess > 0) records.RemoveRange(0, excess);
        }

        /// <summary>
        /// Returns false for a fixed set of routine phrases, so those messages are counted but not
        /// stored line by line. The last case needs both of its phrases in the same message.
        /// </summary>
        internal static bool ShouldPersistDetailed(string message)
        {
            string value = message ?? "";
            if (value.IndexOf("사이트 메시지: 재등록 하시겠습니까?", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("사이트 안내 잔여", StringComparison.Ordinal) >= 0 ||
                value.IndexOf("재등록 성공:", StringComparison.Ordinal) >= 0 ||
                (value.IndexOf("안내 팝업을 자동 확인하고 작업을 계속합니다:", StringComparison.Ordinal) >= 0 &&
                 value.IndexOf("상품이 정상적으로 등록되었습니다.", StringComparison.Ordinal) >= 0))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// One message can increase several counters. For example, a message with the
        /// relist-failure phrase and "오류" raises both RelistFailureCount and TimeoutOrErrorCount.
        /// </summary>
        private void MergeHourlySummary(ProductRuntimeLogRecord record)
        {
            if (record == null) return;
            string hourKey = record.TimestampUtc.ToLocalTime().ToString("yyyyMMddHH", System.Globalization.CultureInfo.InvariantCulture);
            string key = hourKey + "|" + record.AccountIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ProductRuntimeHourlySummary summary;
            if (!_hourly.TryGetValue(key, out summary))
            {
                summary = new ProductRuntimeHourlySummary { HourKey = hourKey, AccountIndex = record.AccountIndex };
                _hourly[key] = summary;
            }
            string message = record.Message ?? "";
            bool markSuccess = false;
            if (message.IndexOf("재등록 성공:", StringComparison.Ordinal) >= 0) { summary.RelistSuccessCount++; markSuccess = true; }
            if (message.IndexOf("재등록 실패:", StringComparison.Ordinal) >= 0) summary.RelistFailureCount++;
            if (message.IndexOf("메모리 정리를 완료했습니다", StringComparison.Ordinal) >= 0) summary.MemoryRestartCount++;
            if (message.IndexOf("자동 로그인에 성공했습니다", StringComparison.Ordinal) >= 0) summary.AutoLoginSuccessCount++;
            // "VPN" is matched in any case, but it counts only together with one of the two
            // reconnect phrases.
            if (message.IndexOf("VPN", StringComparison.OrdinalIgnoreCase) >= 0 &&
                (message.IndexOf("재연결", StringComparison.Ordinal) >= 0 || message.IndexOf("재접속", StringComparison.Ordinal) >= 0))
            {
                summary.VpnReconnectCount++;
            }
            if (message.IndexOf("자동 상품등록 완료:", StringComparison.Ordinal) >= 0) { summary.RecoverySuccessCount++; markSuccess = true; }
            if (message.IndexOf("프리미엄 자동 등록 성공:", StringComparison.Ordinal) >= 0 || message.IndexOf("프리미엄 1시간 자동 등록 성공:", StringComparison.Ordinal) >= 0) { summary.PremiumSuccessCount++; markSuccess = true; }
            if (message.IndexOf("프리미엄 자동 등록을 완료하지 못해", StringComparison.Ordinal) >= 0 || message.IndexOf("프리미엄 1시간 자동 등록을 완료하지 못해", StringComparison.Ordinal) >= 0) summary.PremiumFailureCount++;
            if (message.IndexOf("시간 초과", StringComparison.Ordinal) >= 0 || message.IndexOf("응답 없음", StringComparison.Ordinal) >= 0 || message.IndexOf("오류", StringComparison.Ordinal) >= 0 || message.IndexOf("out of memory", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0 || message.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                summary.TimeoutOrErrorCount++;
            }
            if (record.TimestampUtc > summary.LastActivityUtc) summary.LastActivityUtc = record.TimestampUtc;
            // Only relist, automatic-registration and premium successes move the last-success
            // time.
            if (markSuccess && record.TimestampUtc > summary.LastSuccessUtc) summary.LastSuccessUtc = record.TimestampUtc;
        }

        /// <summary>
        /// Removes entries with no activity in the last 7 days, and null entries. Keys are
        /// collected first, because removing entries while enumerating a Dictionary throws.
        /// </summary>
        private void TrimHourlySummaries()
        {
            DateTime cutoffUtc = DateTime.UtcNow.AddDays(-7);
            List<string> stale = _hourly.Where(item => item.Value == null || item.Value.LastActivityUtc < cutoffUtc).Select(item => item.Key).ToList();
            for (int i = 0; i < stale.Count; i++) _hourly.Remove(stale[i]);
        }

        /// <summary>
        /// Reads a JSON array of field maps. Items that are not maps, or that have no hour key, are
        /// skipped. A later item with the same key replaces an earlier one.
        /// </summary>
        private void LoadHourlySummaries()
        {
            try
            {
                string path = ProductAccountStorageScope.Combine("Logs", "hourly-summary.json");
                if (!File.Exists(path)) return;
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                System.Collections.IEnumerable values = serializer.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as System.Collections.IEnumerable;
                if (values == null) return;
                foreach (object value in values)
                {
                    Dictionary<string, object> fields = value as Dictionary<string, object>;
                    if (fields == null) continue;
                    ProductRuntimeHourlySummary summary = FirebaseProductRuntimeLogClient.ParseHourlySummary(fields);
                    if (summary != null && !string.IsNullOrWhiteSpace(summary.HourKey))
                    {
                        // The key is rebuilt in the same form MergeHourlySummary uses, so new
                        // records add to the loaded counters.
                        string key = summary.HourKey + "|" + summary.AccountIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        _hourly[key] = summary;
                    }
                }
                TrimHourlySummaries();
            }
            catch
            {
                // An unreadable or malformed file discards everything, so no partial set is ever
                // kept.
                _hourly.Clear();
            }
        }

        /// <summary>
        /// Rewrites the whole file each time, sorted by hour and then by account. Errors are
        /// ignored, and the next save tries again.
        /// </summary>
        private void SaveHourlySummaries()
        {
            try
            {
                TrimHourlySummaries();
                string root = ProductAccountStorageScope.Combine("Logs");
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, "hourly-summary.json");
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                string json = serializer.Serialize(_hourly.Values
                    .OrderBy(value => value.HourKey)
                    .ThenBy(value => value.AccountIndex)
                    .Select(FirebaseProductRuntimeLogClient.BuildHourlyPayload)
                    .ToList());
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the last maximumBytes of the file and starts it at a line boundary. For a
        /// 31,457,300-byte file with the default cap, reading starts at byte 20 and skips to just
        /// past the next newline.
        /// </summary>
        private static void TrimLogFileToMaximum(string path, long maximumBytes)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists || info.Length <= maximumBytes) return;
                byte[] content;
                // Opening with FileShare.ReadWrite lets the file be read while other handles have
                // it open for writing.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    long start = Math.Max(0L, stream.Length - maximumBytes);
                    stream.Position = start;
                    if (start > 0L)
                    {
                        int current;
                        // Reads up to and including the next line feed (10), so the kept text
                        // never begins with a partial line. If no line feed follows, nothing is
                        // kept.
                        do { current = stream.ReadByte(); } while (current >= 0 && current != 10);
                    }
                    long available = stream.Length - stream.Position;
                    content = new byte[Math.Max(0, (int)Math.Min(int.MaxValue, available))];
                    int read = 0;
                    while (read < content.Length)
                    {
                        int chunk = stream.Read(content, read, content.Length - read);
                        if (chunk <= 0) break;
                        read += chunk;
                    }
                    if (read < content.Length) Array.Resize(ref content, read);
                }
                File.WriteAllBytes(path, content);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes NUL characters, turns each line break into a space, trims, and cuts to 1000
        /// characters; for example, "a\r\nb" becomes "a b".
        /// </summary>
        private static string NormalizeMessage(string message)
        {
            string normalized = (message ?? "").Replace("\0", "").Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
            return normalized.Length <= 1000 ? normalized : normalized.Substring(0, 1000);
        }

        private static bool IsImportant(string message)
        {
            string[] keywords =
            {
                "오류", "실패", "시간 초과", "응답 없음", "중단", "재접속", "재시작",
                "메모리", "로그인", "접수 성공", "접수 실패", "제한", "out of memory", "error", "failed", "timeout"
            };
            // Lower-casing lets "Error" or "TIMEOUT" match, and leaves the Korean keywords
            // unchanged. Matching is by substring, so any message containing a keyword is
            // important.
            string normalized = (message ?? "").ToLowerInvariant();
            return keywords.Any(keyword => normalized.IndexOf(keyword, StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Uses each file's last-write time in UTC. Files newer than 7 days are trimmed to the cap
        /// instead of deleted. Any error stops the rest of the cleanup without a report.
        /// </summary>
        private static void CleanupOldLocalLogs()
        {
            try
            {
                string root = ProductAccountStorageScope.Combine("Logs");
                if (!Directory.Exists(root)) return;
                DateTime cutoff = DateTime.UtcNow.AddDays(-7);
                foreach (string file in Directory.GetFiles(root, "*.log"))
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                    else TrimLogFileToMaximum(file, MaximumLocalLogBytes);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only sets the flag. Later calls to Record and ProcessPendingAsync return early, but a
        /// pass already running still finishes.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
        }
    }
}
