using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The trade behind a purchase alert, passed with its log line so the cloud alert can point
    /// at the trade and its chat.
    /// </summary>
    internal sealed class ProductCloudNotificationMetadata
    {
        internal string TradeId = "";
        internal string ChatChannelNo = "";
        internal string ChatType = "";
    }

    /// <summary>
    /// One queued cloud alert, or with TradeCompleted set, the completion of a trade's alert.
    /// </summary>
    internal sealed class ProductCloudNotificationRecord
    {
        internal DateTime CreatedUtc;
        internal int AccountIndex;
        internal DashboardNotificationKind Kind;
        internal string Message = "";
        internal string TradeId = "";
        internal string ChatChannelNo = "";
        internal string ChatType = "";
        internal bool TradeCompleted;
    }

    /// <summary>
    /// Picks the account log lines that are alerts and sends them to the cloud in the order they
    /// were recorded. Record can be called from any thread; sending happens in the gated passes
    /// of ProcessPendingAsync and FlushAsync. A failed pass keeps the queue and retries after a
    /// minute, refreshing the login session first.
    /// </summary>
    internal sealed class ProductCloudNotificationCoordinator : IDisposable
    {
        private const int MaximumPendingRecords = 500;
        private const int MaximumRecordsPerPass = 20;
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan SessionRefreshMargin = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Status alerts from the engine start with one of these signs, e.g. "⚠ 사라진 글 2개: ...".
        /// </summary>
        private static readonly string[] StatusAlertSigns = { "⚠", "↻", "⚙" };

        private readonly FirebaseProductCloudNotificationClient _client = new FirebaseProductCloudNotificationClient();
        private readonly FirebaseProductAuthClient _authClient;
        private readonly Action<ProductAuthSession> _sessionRefreshed;
        private readonly Action<string, int> _log;
        private readonly ConcurrentQueue<ProductCloudNotificationRecord> _pending = new ConcurrentQueue<ProductCloudNotificationRecord>();
        private readonly SemaphoreSlim _processGate = new SemaphoreSlim(1, 1);
        private volatile ProductAuthSession _session;
        private volatile bool _disposed;
        private bool _refreshSessionFirst;
        private bool _failureReported;
        private DateTime _nextAttemptUtc = DateTime.UtcNow;

        internal ProductCloudNotificationCoordinator(
            ProductAuthSession session,
            FirebaseProductAuthClient authClient,
            Action<ProductAuthSession> sessionRefreshed,
            Action<string, int> log)
        {
            _session = session ?? throw new ArgumentNullException("session");
            _authClient = authClient;
            _sessionRefreshed = sessionRefreshed;
            _log = log;
        }

        internal void UpdateSession(ProductAuthSession session)
        {
            if (session != null)
            {
                _session = session;
            }
        }

        /// <summary>
        /// Queues the line when it is an account alert: a line DashboardNotificationPolicy accepts,
        /// or an engine status alert. Lines without an account (index below 0) are never alerts.
        /// </summary>
        internal void Record(string message, int accountIndex, ProductCloudNotificationMetadata metadata)
        {
            if (_disposed) return;
            Enqueue(CreateRecord(message, accountIndex, metadata, DateTime.UtcNow));
        }

        /// <summary>
        /// Queues the completion of a trade's purchase alert. Trade numbers keep their first 24
        /// digits and need at least 6.
        /// </summary>
        internal void RecordTradeCompletion(int accountIndex, string tradeId)
        {
            if (_disposed) return;
            Enqueue(CreateTradeCompletion(accountIndex, tradeId, DateTime.UtcNow));
        }

        internal async Task ProcessPendingAsync()
        {
            // WaitAsync(0) does not queue behind a running pass; the records wait for the next tick.
            if (_disposed || _pending.IsEmpty || DateTime.UtcNow < _nextAttemptUtc ||
                !await _processGate.WaitAsync(0).ConfigureAwait(false)) return;
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
                {
                    await SendPendingAsync(MaximumRecordsPerPass, timeout.Token).ConfigureAwait(false);
                }
                if (_failureReported)
                {
                    _failureReported = false;
                    _log?.Invoke("클라우드 알림 서버 저장이 다시 정상적으로 진행됩니다.", -1);
                }
            }
            catch (Exception exception)
            {
                _nextAttemptUtc = DateTime.UtcNow.Add(RetryInterval);
                _refreshSessionFirst = true;
                // Reported once per run of failures, and with no account so it is never an alert
                // itself.
                if (!_failureReported)
                {
                    _failureReported = true;
                    _log?.Invoke("클라우드 알림 서버 저장이 지연되어 1분 뒤 다시 시도합니다: " + exception.Message, -1);
                }
            }
            finally
            {
                _processGate.Release();
            }
        }

        /// <summary>
        /// Sends everything still queued, waiting for a running pass first. Used while the window
        /// closes; a failure reaches the caller and the remaining records are dropped with the
        /// coordinator.
        /// </summary>
        internal async Task FlushAsync()
        {
            if (_disposed || _pending.IsEmpty) return;
            await _processGate.WaitAsync().ConfigureAwait(false);
            try
            {
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
                {
                    await SendPendingAsync(MaximumPendingRecords, timeout.Token).ConfigureAwait(false);
                }
            }
            finally
            {
                _processGate.Release();
            }
        }

        /// <summary>
        /// Feeds the coordinator's own filter and queue: a purchase line with its trade, an engine
        /// status alert and a trade completion are queued, while a routine line, a line without an
        /// account, a too-short trade number and anything after Dispose are not.
        /// </summary>
        internal static bool VerifyForSelfTest()
        {
            var coordinator = new ProductCloudNotificationCoordinator(new ProductAuthSession(), null, null, null);
            coordinator.Record(
                "[계정 1] 신규 거래번호 감지 / 구매신청 알림 / 거래 2026080600000001",
                0,
                new ProductCloudNotificationMetadata { TradeId = "2026080600000001", ChatChannelNo = "778899", ChatType = "sell" });
            coordinator.Record("[계정 2] ⚠ 사라진 글 2개: 아스펠, 네몬", 1, null);
            coordinator.Record("[계정 1] 다음 실행까지 대기합니다.", 0, null);
            coordinator.Record("[계정 1] 겔마로스 일부 서버 재등록 실패", -1, null);
            coordinator.RecordTradeCompletion(0, "T-2026080600000001");
            coordinator.RecordTradeCompletion(0, "12345");
            coordinator.Dispose();
            coordinator.Record("[계정 1] 겔마로스 일부 서버 재등록 실패", 0, null);
            ProductCloudNotificationRecord[] queued = coordinator._pending.ToArray();
            return queued.Length == 3
                && queued[0].Kind == DashboardNotificationKind.Transaction
                && queued[0].AccountIndex == 0
                && queued[0].Message.StartsWith("신규 거래번호 감지", StringComparison.Ordinal)
                && queued[0].TradeId == "2026080600000001"
                && queued[0].ChatChannelNo == "778899"
                && queued[0].ChatType == "sell"
                && !queued[0].TradeCompleted
                && queued[1].Kind == DashboardNotificationKind.Warning
                && queued[1].AccountIndex == 1
                && queued[1].Message == "⚠ 사라진 글 2개: 아스펠, 네몬"
                && queued[2].TradeCompleted
                && queued[2].TradeId == "2026080600000001";
        }

        public void Dispose()
        {
            // Stops new records and passes. Queued records are sent only if FlushAsync ran first.
            _disposed = true;
        }

        private async Task SendPendingAsync(int maximumRecords, CancellationToken token)
        {
            ProductAuthSession session = _session;
            if (_authClient != null &&
                (_refreshSessionFirst || session.TokenExpiresUtc <= DateTime.UtcNow.Add(SessionRefreshMargin)))
            {
                session = await _authClient.RefreshAndValidateAsync(session, token).ConfigureAwait(false);
                _session = session;
                _refreshSessionFirst = false;
                _sessionRefreshed?.Invoke(session);
            }
            // A record leaves the queue only after the server stored it, so a failure resends it
            // first on the next pass.
            ProductCloudNotificationRecord record;
            for (int sent = 0; sent < maximumRecords && _pending.TryPeek(out record); sent++)
            {
                await _client.UploadAsync(session, record, token).ConfigureAwait(false);
                _pending.TryDequeue(out record);
            }
        }

        private void Enqueue(ProductCloudNotificationRecord record)
        {
            if (record == null) return;
            _pending.Enqueue(record);
            // The oldest records give way once 500 are waiting, e.g. during a long outage.
            ProductCloudNotificationRecord dropped;
            while (_pending.Count > MaximumPendingRecords && _pending.TryDequeue(out dropped))
            {
            }
        }

        private static ProductCloudNotificationRecord CreateRecord(
            string message,
            int accountIndex,
            ProductCloudNotificationMetadata metadata,
            DateTime nowUtc)
        {
            if (accountIndex < 0 || string.IsNullOrWhiteSpace(message)) return null;
            string alertMessage;
            DashboardNotificationKind kind;
            if (!DashboardNotificationPolicy.TryCreate(message, out alertMessage, out kind))
            {
                alertMessage = DashboardNotificationPolicy.NormalizeMessage(message);
                if (!StatusAlertSigns.Any(sign => alertMessage.StartsWith(sign, StringComparison.Ordinal))) return null;
                kind = DashboardNotificationKind.Warning;
            }
            var record = new ProductCloudNotificationRecord
            {
                CreatedUtc = nowUtc,
                AccountIndex = accountIndex,
                Kind = kind,
                Message = alertMessage
            };
            string tradeId = NormalizeTradeId(metadata == null ? null : metadata.TradeId);
            if (tradeId.Length > 0)
            {
                record.TradeId = tradeId;
                record.ChatChannelNo = new string((metadata.ChatChannelNo ?? "").Where(char.IsDigit).Take(24).ToArray());
                record.ChatType = string.Equals(metadata.ChatType, "buy", StringComparison.OrdinalIgnoreCase) ? "buy" : "sell";
            }
            return record;
        }

        private static ProductCloudNotificationRecord CreateTradeCompletion(int accountIndex, string tradeId, DateTime nowUtc)
        {
            string normalized = NormalizeTradeId(tradeId);
            if (normalized.Length == 0) return null;
            return new ProductCloudNotificationRecord
            {
                CreatedUtc = nowUtc,
                AccountIndex = accountIndex,
                Kind = DashboardNotificationKind.Transaction,
                TradeId = normalized,
                TradeCompleted = true
            };
        }

        /// <summary>
        /// Same rule as PurchaseChatTarget: the first 24 digits, and at least 6 of them, or "".
        /// </summary>
        private static string NormalizeTradeId(string tradeId)
        {
            string digits = new string((tradeId ?? "").Where(char.IsDigit).Take(24).ToArray());
            return digits.Length >= 6 ? digits : "";
        }
    }
}
