using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        private const string CustomerInquiryUrl = "https://www.itemmania.com/customer/qna/qna_write.html";
        private const string CustomerInquirySubject = "비거래 물품 확인 요청";

        // ----- Login -----

        /// <summary>
        /// Fills the marketplace login form with the account's saved credential and waits up to 20
        /// seconds for a logged-in page. Tried once per connection; a credential the site has
        /// rejected is not sent again until RequestAutoLoginRetry clears the block.
        /// </summary>
        private async Task<bool> TryAutoLoginWithSavedCredentialsAsync(CancellationToken token)
        {
            // Set before every check, so an attempt that returns early also counts as the one
            // attempt for this connection.
            _autoLoginAttempted = true;
            if (_client == null || !_client.IsConnected || _credentialLoginBlocked)
            {
                return false;
            }
            AccountCredential credential;
            try
            {
                credential = AccountCredentialStore.Load(_config.CredentialIndex);
            }
            catch (Exception ex)
            {
                _log("저장된 로그인 정보를 읽지 못했습니다: " + ex.Message);
                return false;
            }
            if (credential == null)
            {
                _log("저장된 로그인 정보가 없어 자동 로그인을 건너뜁니다.");
                return false;
            }
            try
            {
                SetConnectionStatus("자동 로그인 중");
                if (!await NavigateToLoginFormAsync(token))
                {
                    // When the login form cannot be reached, the result falls back to whether the
                    // page already shows a logged-in session.
                    return await IsLoggedInAsync(token);
                }
                // The site may send a still-valid session straight to the sell page.
                if (await IsLoggedInAsync(token))
                {
                    return true;
                }
                // The values travel as UTF-8 Base64 JSON, so quotes or backslashes in the password
                // cannot break out of the script literal.
                string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(_serializer.Serialize(
                    new Dictionary<string, string> { { "id", credential.UserId }, { "password", credential.Password } })));
                string submitted = await _client.EvaluateStringAsync(
                    "(function(){var c=JSON.parse(decodeURIComponent(escape(atob('" + payload + "'))));" +
                    "var form=document.forms['g_LOGIN_FORM'];var idBox=document.getElementById('user_id');var passwordBox=document.getElementById('user_password');" +
                    "if(!form||!idBox||!passwordBox||!form.contains(idBox)||!form.contains(passwordBox))return 'missing-form';" +
                    "function set(box,value){try{box.focus();}catch(e){}box.value=value;box.dispatchEvent(new Event('input',{bubbles:true}));box.dispatchEvent(new Event('change',{bubbles:true}));}" +
                    "set(idBox,c.id);set(passwordBox,c.password);" +
                    "var button=form.querySelector('button[type=\"submit\"],input[type=\"submit\"],input[type=\"image\"]');" +
                    "if(button)button.click();else if(typeof form.requestSubmit==='function')form.requestSubmit();else form.submit();" +
                    "return 'submitted';})()",
                    token);
                // The password was sent into the page, so the evaluation's objects are released now.
                await _client.ClearSensitiveRuntimeDataAsync(token);
                // Any answer other than submitted, including null, means the form was not found
                // and nothing was sent.
                if (!string.Equals(submitted, "submitted", StringComparison.Ordinal))
                {
                    _log("로그인 입력창을 찾지 못해 자동 로그인을 진행하지 못했습니다: " + (submitted ?? "응답 없음"));
                    return false;
                }
                // A rejection alert sets the block flag from the DialogOpened handler, which ends
                // the wait early.
                DateTime deadline = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token);
                    if (_credentialLoginBlocked)
                    {
                        return false;
                    }
                    if (await IsLoggedInAsync(token))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log("자동 로그인 중 오류가 발생했습니다: " + ex.Message);
                return false;
            }
            finally
            {
                // The credential is never null here, because a null load returns before this try.
                credential.Clear();
            }
        }

        /// <summary>
        /// True for the site's answers to a wrong, unknown, locked or dormant login, which a
        /// repeated automatic login cannot fix.
        /// </summary>
        internal static bool IsCredentialRejectedMessage(string message)
        {
            // Whitespace runs are collapsed first so a message broken across lines still matches.
            // Null or blank text is never a rejection.
            string text = Regex.Replace(message ?? "", @"\s+", " ").Trim();
            if (text.Length == 0)
            {
                return false;
            }
            // Four patterns: an id or password word followed within 30 characters by a mismatch or
            // re-entry phrase, an account said not to exist, a login or password attempt limit
            // exceeded, and an account said to be locked, suspended, blocked or dormant.
            return Regex.IsMatch(
                text,
                @"(?:아이디|비밀번호|패스워드|회원\s*정보|로그인\s*정보).{0,30}(?:일치하지|맞지\s*않|틀렸|틀립|잘못|올바르지|존재하지|확인해\s*주|확인하여\s*주|다시\s*입력)" +
                @"|(?:존재하지\s*않는|등록되지\s*않은|없는)\s*(?:아이디|회원|계정)" +
                @"|(?:로그인|비밀번호).{0,20}(?:횟수|[0-9]+\s*회).{0,10}(?:초과|제한)" +
                @"|(?:계정|아이디).{0,20}(?:잠금|잠겼|정지|차단|휴면)",
                RegexOptions.CultureInvariant);
        }

        private void BlockAutomaticLoginForCredentialError(string message)
        {
            // The block is set on every rejection, but the message is logged only once per engine.
            _credentialLoginBlocked = true;
            if (_credentialLoginBlockLogged)
            {
                return;
            }
            _credentialLoginBlockLogged = true;
            _log("사이트가 저장된 로그인 정보를 거부해 자동 로그인을 중지했습니다. 로그인 설정에서 아이디와 비밀번호를 확인해 주세요: " + OneLine(message));
        }

        // ----- Stop -----

        /// <summary>
        /// Cancels the run loop and any body-image or title job, waits for them, then releases the
        /// sleep lock and saves state. Stopping an idle engine only saves and republishes.
        /// </summary>
        private async Task StopCoreAsync(CancellationTokenSource cancellation, Task runTask)
        {
            // Taken before cancelling, so the stop message is logged only when a run was actually
            // active.
            bool wasRunning = runTask != null && !runTask.IsCompleted;
            try
            {
                // The source may already be disposed by an earlier stop, which is not an error
                // here.
                if (cancellation != null) cancellation.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            if (runTask != null)
            {
                try
                {
                    await runTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _log("자동재등록 중지 처리 오류: " + ex.Message);
                }
            }
            await CancelBodyImageReplacementAsync().ConfigureAwait(false);
            await CancelTitleCheckAsync().ConfigureAwait(false);
            lock (_runLifecycleLock)
            {
                // Only the source that is still current is cleared and disposed, so a source
                // installed by a newer start while this stop was waiting is left alone.
                if (cancellation != null && ReferenceEquals(_runCancellation, cancellation))
                {
                    _runCancellation = null;
                    cancellation.Dispose();
                }
            }
            PauseRuntimeStatistics();
            // The sleep lock stays held while a body-image or title job still reports itself as
            // active.
            if (_sleepHeld && !IsReplacingBodyImages && !IsCheckingTitles)
            {
                SleepManager.Release();
                _sleepHeld = false;
            }
            try
            {
                // A failed save is only logged, so the status below is still updated and
                // published.
                _stateStore.Save(_state);
            }
            catch (Exception ex)
            {
                _log("중지 시 상태 저장 오류: " + ex.Message);
            }
            _status.RunState = "중지됨";
            _status.NextRun = "-";
            _status.NextRunUtcTicks = 0;
            RefreshSuccessStatus();
            PublishStatus();
            if (wasRunning)
            {
                _log("자동재등록을 중지했습니다.");
            }
        }

        // ----- Start preparation and reference templates -----

        /// <summary>
        /// Throws with the reason when this account cannot prepare a start now. Unverified
        /// registrations do not block here, because the start inspection is where they are
        /// shown and cleared.
        /// </summary>
        private void EnsureStartPreparationAvailable()
        {
            ThrowIfDisposed();
            if (_config.InquiryOnlyProfile)
            {
                throw new InvalidOperationException("검열 전용 프로필에서는 자동재등록을 준비할 수 없습니다.");
            }
            if (Volatile.Read(ref _browserShutdownInProgress) > 0)
            {
                throw new InvalidOperationException("브라우저 종료 처리가 끝난 뒤 자동재등록을 시작해 주세요.");
            }
            if (IsRunning)
            {
                throw new InvalidOperationException("이미 자동재등록이 실행 중입니다.");
            }
            if (IsReplacingBodyImages)
            {
                throw new InvalidOperationException("상품정보 변경이 끝난 뒤 자동재등록을 시작해 주세요.");
            }
            if (IsCheckingTitles)
            {
                throw new InvalidOperationException("제목·캐릭터명 변경이 끝난 뒤 자동재등록을 시작해 주세요.");
            }
            if (!IsReadyForAutoRelist)
            {
                throw new InvalidOperationException("브라우저 연결과 로그인이 모두 확인된 뒤 자동재등록을 시작할 수 있습니다.");
            }
        }

        /// <summary>
        /// Normalized copies of the stored templates that are usable and belong to the configured
        /// game and category, one per source listing and server code.
        /// </summary>
        private List<ListingTemplate> GetAllUsableMarketplaceReferenceTemplates()
        {
            var templates = new List<ListingTemplate>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            lock (_templateLock)
            {
                // Ordered by key so that, among duplicates, the same template is always kept: the
                // one with the ordinally first key.
                foreach (var pair in _state.ListingTemplates.OrderBy(entry => entry.Key, StringComparer.Ordinal))
                {
                    if (pair.Value == null)
                    {
                        continue;
                    }
                    // A clone is normalized so the stored template is left unchanged.
                    ListingTemplate template = pair.Value.Clone();
                    template.Normalize();
                    if (!template.IsUsable() || !IsTemplateForConfiguredMarketplace(template))
                    {
                        continue;
                    }
                    // One template per source listing digits and normalized server code; the first
                    // one seen for a pair is kept.
                    if (seen.Add(KeepDigits(template.SourceItemId) + "|" +
                            AccountMarketplaceScopeStore.NormalizeGameCode(template.ServerCode)))
                    {
                        templates.Add(template);
                    }
                }
            }
            return templates;
        }

        /// <summary>
        /// The template captured from this listing number wins; otherwise one whose server text
        /// matches the listing's server name. Null when neither matches.
        /// </summary>
        private static ListingTemplate FindReferenceTemplateForListing(
            IList<ListingTemplate> templates,
            string listingId,
            string serverName)
        {
            if (templates == null)
            {
                return null;
            }
            string id = KeepDigits(listingId);
            // A listing id without digits skips the id match and goes straight to the server-name
            // match.
            if (id.Length > 0)
            {
                ListingTemplate byId = templates.FirstOrDefault(template => template != null &&
                    string.Equals(KeepDigits(template.SourceItemId), id, StringComparison.Ordinal));
                if (byId != null)
                {
                    return byId;
                }
            }
            // An unknown server never matches by name, so it cannot borrow another server's
            // template.
            if (string.Equals(NormalizeServer(serverName), "서버 미확인", StringComparison.Ordinal))
            {
                return null;
            }
            string serverKey = NormalizeMarketplaceServerDisplayKey(serverName);
            return templates.FirstOrDefault(template => template != null &&
                string.Equals(NormalizeMarketplaceServerDisplayKey(template.ServerText), serverKey, StringComparison.Ordinal));
        }

        // ----- Registration targets and unverified submissions -----

        /// <summary>
        /// "gameCode|serverCode", the same form as MarketplaceServerOption.CatalogKey. The target's
        /// codes win over the template's. Empty when either code is missing.
        /// </summary>
        private static string BuildRegistrationCatalogKey(
            ListingTemplate template,
            MarketplaceServerOption registrationTarget)
        {
            if (template == null && registrationTarget == null)
            {
                return "";
            }
            // Each code is taken from the target when the target has one, and from the template
            // otherwise.
            string gameCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                registrationTarget?.GameCode ?? template.GameCode);
            string serverCode = AccountMarketplaceScopeStore.NormalizeGameCode(
                registrationTarget?.EffectiveServerCode ?? template.ServerCode);
            // For example game code G and server code S give "G|S"; a missing code on either side
            // gives "".
            return gameCode.Length == 0 || serverCode.Length == 0 ? "" : gameCode + "|" + serverCode;
        }

        /// <summary>
        /// A target must be a catalog server of the configured game with a resolved server code and
        /// a name; a server with channels needs one selected.
        /// </summary>
        private bool IsValidMarketplaceRegistrationTarget(MarketplaceServerOption target)
        {
            return target != null &&
                !target.RequiresChannelSelection &&
                !string.IsNullOrWhiteSpace(target.Name) &&
                target.EffectiveServerCode.Length > 0 &&
                string.Equals(
                    AccountMarketplaceScopeStore.NormalizeGameCode(target.GameCode),
                    AccountMarketplaceScopeStore.NormalizeGameCode(_config.MarketplaceGameCode),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Records and saves a block for the server. A blank catalog key falls back to a key made
        /// from the server name, which the returned record carries. With notify set the block is
        /// also logged and shown in the status alert.
        /// </summary>
        private SubmittedUnverifiedRegistration MarkSubmittedUnverifiedRegistration(
            string catalogKey,
            string server,
            string reason,
            bool notify)
        {
            string serverName = NormalizeServer(server);
            // A blank catalog key gives a key like "server|" plus the normalized server name.
            string key = string.IsNullOrWhiteSpace(catalogKey) ? "server|" + serverName : catalogKey.Trim();
            var registration = new SubmittedUnverifiedRegistration
            {
                CatalogKey = key,
                ServerName = serverName,
                DetectedAt = KoreaNow().ToString("MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Reason = reason ?? ""
            };
            // A new block for the same key replaces the earlier record.
            _state.SubmittedUnverifiedRegistrations[key] = registration;
            _stateStore.Save(_state);
            if (notify)
            {
                _log("상품등록 완료 여부를 확정하지 못해 같은 서버의 신규 등록을 차단했습니다: " + serverName);
                RefreshInventoryStatus();
                PublishStatus();
            }
            // A copy is returned so the caller cannot change the stored record.
            return registration.Clone();
        }

        private bool TryGetSubmittedUnverifiedRegistration(
            string catalogKey,
            out SubmittedUnverifiedRegistration registration)
        {
            registration = null;
            SubmittedUnverifiedRegistration stored;
            if (string.IsNullOrWhiteSpace(catalogKey) ||
                !_state.SubmittedUnverifiedRegistrations.TryGetValue(catalogKey.Trim(), out stored) ||
                stored == null)
            {
                return false;
            }
            // The stored record is normalized in place; the caller receives a copy.
            stored.Normalize();
            registration = stored.Clone();
            return true;
        }

        internal void ClearSubmittedUnverifiedRegistrations(IEnumerable<string> catalogKeys)
        {
            bool changed = false;
            foreach (string key in catalogKeys ?? Enumerable.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(key) && _state.SubmittedUnverifiedRegistrations.Remove(key))
                {
                    changed = true;
                }
            }
            // Nothing is saved or published when no key was removed.
            if (!changed)
            {
                return;
            }
            _stateStore.Save(_state);
            RefreshInventoryStatus();
            PublishStatus();
        }

        /// <summary>
        /// The page number a stored id carries as "page:N" or "page=N", or "" when it has none.
        /// </summary>
        private static string ExtractPageFromId(string id)
        {
            // "page" must start the id or follow a non-letter, so "x|page=12" gives "12" while
            // "subpage=12" gives "".
            Match match = Regex.Match(id ?? "", @"(?:^|[^A-Za-z])page[:=]([0-9]{1,4})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return match.Success ? match.Groups[1].Value : "";
        }

        internal void ClearMarketplaceServerDiscoveryCache()
        {
            _recoveryCatalogGameCode = "";
            _recoveryCatalogServers = new List<MarketplaceServerOption>();
            // An expiry of DateTime.MinValue is already in the past, so the cache reads as
            // expired.
            _recoveryCatalogExpiresUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Registers one listing per selected server from the template, in order. A submission
        /// that cannot be confirmed stops the run and marks the rest failed, so nothing is
        /// registered twice.
        /// </summary>
        internal async Task<SelectedServerRegistrationResult> RegisterSelectedMarketplaceServersAsync(
            IList<MarketplaceServerOption> targets,
            ListingTemplate template,
            CancellationToken token)
        {
            if (targets == null)
                throw new ArgumentNullException("targets");
            if (template == null)
                throw new ArgumentNullException("template");
            EnsureStartPreparationAvailable();
            // Registration runs under the browser lifecycle gate so it cannot overlap a browser
            // start or shutdown.
            await _browserLifecycleGate.WaitAsync(token);
            try
            {
                // Checked again after the gate is acquired, because a run, a job or a browser
                // shutdown may have started while this call was waiting.
                EnsureStartPreparationAvailable();
                var result = new SelectedServerRegistrationResult();
                string imageError;
                if (!HasUsableConfiguredProductImage(out imageError))
                {
                    result.ErrorMessage = imageError;
                    // Without a usable image no server is tried, and every target is reported as
                    // failed.
                    AddRemainingFailedServers(0, targets, result);
                    return result;
                }
                // An empty path means the listing is registered without an uploaded image.
                string imagePath = HasConfiguredProductImage() ? AccountImageStore.GetImagePath(_config.Index) : "";
                for (int index = 0; index < targets.Count; index++)
                {
                    token.ThrowIfCancellationRequested();
                    MarketplaceServerOption target = targets[index];
                    if (!IsValidMarketplaceRegistrationTarget(target))
                    {
                        // An invalid target is recorded once by display name and skipped, and the
                        // loop goes on with the rest.
                        string invalidServer = (target == null ? null : target.DisplayName) ?? "서버 미확인";
                        if (!result.FailedServers.Contains(invalidServer))
                        {
                            result.FailedServers.Add(invalidServer);
                        }
                        continue;
                    }
                    string server = NormalizeServer(target.ExpectedDisplayName);
                    // Each server gets its own clone with the source listing id cleared, so the
                    // new listing is not tied to the listing the template was captured from.
                    ListingTemplate serverTemplate = template.Clone();
                    serverTemplate.SourceItemId = "";
                    serverTemplate.ServerCode = target.EffectiveServerCode;
                    serverTemplate.ServerText = target.SubmissionServerText;
                    // For example a server code 12 and server name N give the prefix followed by
                    // "selected:12:N".
                    string targetId = DesiredListingSeedPrefix + "selected:" + target.EffectiveServerCode + ":" + server;
                    _log("선택 서버 상품등록: " + target.DisplayName);
                    try
                    {
                        if (await RegisterProductFromTemplateAsync(targetId, server, serverTemplate, imagePath, token, target))
                        {
                            result.RegisteredServers.Add(target.DisplayName);
                        }
                        else if (!result.FailedServers.Contains(target.DisplayName))
                        {
                            result.FailedServers.Add(target.DisplayName);
                        }
                    }
                    catch (SubmittedUnverifiedRegistrationException ex)
                    {
                        result.SubmittedUnverifiedServers.Add(target.DisplayName);
                        result.ErrorMessage = ex.Message;
                        // The current server is recorded as unverified and every later target as
                        // failed, so no later server gets a registration this run.
                        AddRemainingFailedServers(index + 1, targets, result);
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log("선택 서버 상품등록 오류: " + target.DisplayName + " / " + ex.Message);
                        result.ErrorMessage = ex.Message;
                        // Unlike the unverified case, the current target is included in the failed
                        // list, since its registration is not known to have been submitted.
                        AddRemainingFailedServers(index, targets, result);
                        break;
                    }
                    try
                    {
                        // A failed return to the listing page is only logged, so the next server
                        // is still tried.
                        await NavigateToListingPageAsync(10, token, false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log("판매 목록 복귀 오류: " + target.DisplayName + " / " + ex.Message);
                    }
                }
                return result;
            }
            finally
            {
                _browserLifecycleGate.Release();
            }
        }

        // ----- Automatic premium -----

        internal static bool IsAutoPremiumPurchaseProtected(long purchaseKoreaTicks, DateTime koreaNow, int purchaseHours)
        {
            // A purchase protects its listing for the hours bought, never less than the one-hour
            // minimum. No recorded purchase protects nothing.
            if (purchaseKoreaTicks <= 0)
            {
                return false;
            }
            // The window is the larger of the minimum minutes and the normalized hours times 60,
            // so 2 hours gives 120 minutes and 0 hours falls back to the minimum.
            long window = TimeSpan.FromMinutes(Math.Max(
                AutoPremiumPurchaseProtectionMinutes,
                AccountAutoPremiumSettingsStore.NormalizeHours(purchaseHours) * 60)).Ticks;
            // Adding the window to a purchase time near DateTime.MaxValue would overflow, so such
            // a purchase counts as protected instead of being added to.
            return purchaseKoreaTicks > DateTime.MaxValue.Ticks - window ||
                koreaNow.Ticks < purchaseKoreaTicks + window;
        }

        /// <summary>
        /// The hours recorded when the listing's premium was bought, or the fallback when none was
        /// recorded. Both are normalized to the selectable range.
        /// </summary>
        internal static int ResolveAutoPremiumPurchaseHours(
            IDictionary<string, int> purchaseHours,
            string itemId,
            int fallbackHours)
        {
            int hours;
            // A recorded hour count of zero or less is treated as no record and the fallback
            // applies.
            if (purchaseHours != null && itemId != null &&
                purchaseHours.TryGetValue(itemId, out hours) && hours > 0)
            {
                return AccountAutoPremiumSettingsStore.NormalizeHours(hours);
            }
            return AccountAutoPremiumSettingsStore.NormalizeHours(fallbackHours);
        }

        private int GetAutoPremiumPurchaseHours(string itemId)
        {
            return ResolveAutoPremiumPurchaseHours(_state.AutoPremiumPurchaseHours, itemId, _config.AutoPremiumHours);
        }

        /// <summary>
        /// Pins an hour count to every recorded purchase (older states stored only the time), so a
        /// later settings change cannot shorten or stretch its protection, and drops hour entries
        /// that have no purchase. Returns whether anything changed.
        /// </summary>
        private bool EnsureAutoPremiumPurchaseHoursState()
        {
            bool changed = false;
            // Keys are copied to a list first because entries are removed while iterating.
            foreach (string id in _state.AutoPremiumPurchaseHours.Keys.ToList())
            {
                if (!_state.AutoPremiumPurchaseTicks.ContainsKey(id))
                {
                    _state.AutoPremiumPurchaseHours.Remove(id);
                    changed = true;
                }
            }
            foreach (string id in _state.AutoPremiumPurchaseTicks.Keys.ToList())
            {
                int stored;
                // A purchase with no usable recorded hours is pinned to the current setting; a
                // recorded count outside the range is rewritten normalized.
                int resolved = GetAutoPremiumPurchaseHours(id);
                if (!_state.AutoPremiumPurchaseHours.TryGetValue(id, out stored) || stored != resolved)
                {
                    _state.AutoPremiumPurchaseHours[id] = resolved;
                    changed = true;
                }
            }
            return changed;
        }

        private bool IsAutoPremiumBoundaryCheckDue(DateTime nowUtc)
        {
            return AutoPremiumCheckPolicy.IsDue(
                _config.AutoPremiumOneHourEnabled && !_config.InquiryOnlyProfile,
                _autoPremiumRegistrationInProgress,
                nowUtc,
                _nextAutoPremiumCheckUtc);
        }

        /// <summary>
        /// Runs the visible-premium check when its schedule is due; the next check is scheduled
        /// from the end of this one, also when it throws. A missing premium awaiting its second
        /// look 20 seconds after first detection is checked again at that mark.
        /// </summary>
        private async Task TryRunAutoPremiumBoundaryCheckAsync(CancellationToken token)
        {
            if (!IsAutoPremiumBoundaryCheckDue(DateTime.UtcNow))
            {
                return;
            }
            try
            {
                await TryEnsureVisiblePremiumListingAsync(token);
            }
            finally
            {
                // Runs in finally so a throwing check still schedules the next one. While a
                // missing premium is waiting for its second look, the next check lands 20 seconds
                // after first detection instead of on the regular schedule.
                _nextAutoPremiumCheckUtc = _autoPremiumMissingFirstDetectedUtc != DateTime.MinValue
                    ? _autoPremiumMissingFirstDetectedUtc.AddSeconds(20)
                    : AutoPremiumCheckPolicy.CalculateNextCheckUtc(DateTime.UtcNow);
            }
        }

        /// <summary>
        /// A real listing still in the list: known, not hidden and not reported missing.
        /// </summary>
        private bool IsAutoPremiumListingVisible(string id)
        {
            return !string.IsNullOrWhiteSpace(id) &&
                !IsRegistrationTargetId(id) &&
                _state.KnownItemServers.ContainsKey(id) &&
                !_state.CurrentlyHidden.Contains(id) &&
                !_state.ReportedMissing.Contains(id);
        }

        private bool IsAutoPremiumAttemptProtected(string id, DateTime koreaNow)
        {
            long ticks;
            return _state.AutoPremiumPurchaseTicks.TryGetValue(id, out ticks) &&
                IsAutoPremiumPurchaseProtected(ticks, koreaNow, GetAutoPremiumPurchaseHours(id));
        }

        private bool HasVisiblePremiumListing()
        {
            return _state.KnownItemPremiumUsage.Any(pair => pair.Value && IsAutoPremiumListingVisible(pair.Key));
        }

        private bool HasProtectedVisibleAutoPremiumAttempt(DateTime koreaNow)
        {
            return _state.AutoPremiumPurchaseTicks.Keys.Any(id =>
                IsAutoPremiumListingVisible(id) && IsAutoPremiumAttemptProtected(id, koreaNow));
        }

        /// <summary>
        /// A listing showing premium that has since been hidden or gone missing.
        /// </summary>
        private bool HasUnavailablePremiumListing()
        {
            return _state.KnownItemPremiumUsage.Any(pair => pair.Value &&
                _state.KnownItemServers.ContainsKey(pair.Key) &&
                !IsAutoPremiumListingVisible(pair.Key));
        }

        private bool HasUnavailableProtectedAutoPremiumAttempt(DateTime koreaNow)
        {
            return _state.AutoPremiumPurchaseTicks.Keys.Any(id =>
                !IsAutoPremiumListingVisible(id) && IsAutoPremiumAttemptProtected(id, koreaNow));
        }

        /// <summary>
        /// The preferred visible listing that is not known to use premium, is not protected by a
        /// recent purchase and was not tried in this cycle. Listings the current mode manages come
        /// first. Empty when none qualifies.
        /// </summary>
        private string SelectAutoPremiumCandidateId(DateTime koreaNow, ICollection<string> attemptedIds)
        {
            List<string> candidates = _state.KnownItemServers.Keys
                .Where(id => IsAutoPremiumListingVisible(id) &&
                    (attemptedIds == null || !attemptedIds.Contains(id)) &&
                    !(_state.KnownItemPremiumUsage.TryGetValue(id, out bool premium) && premium) &&
                    !IsAutoPremiumAttemptProtected(id, koreaNow))
                .ToList();
            // Listings managed by the current mode are preferred; only when none qualifies is the
            // full candidate list used.
            List<string> managed = candidates
                .Where(id => IsManagedListingForCurrentMode(id, _state.KnownItemServers[id]))
                .ToList();
            return SelectPreferredListingId(managed.Count > 0 ? managed : candidates);
        }

        // ----- Unhide -----

        /// <summary>
        /// "yyyyMMddHH" plus A, B, C or D for the quarter hour, so 13:15:00 gives "…13B".
        /// </summary>
        internal static string BuildUnhideAttemptSlotKey(DateTime koreaTime)
        {
            // Minute 0–14 gives A, 15–29 B, 30–44 C and 45–59 D, so 13:44 gives "…13C".
            return koreaTime.ToString("yyyyMMddHH", CultureInfo.InvariantCulture) +
                (char)('A' + Math.Min(3, koreaTime.Minute / 15));
        }

        /// <summary>
        /// Once per quarter-hour slot, tries to lift the hidden state of every managed hidden
        /// listing. The slot is saved before trying, so a failure waits for the next slot.
        /// </summary>
        private async Task TryUnhideFourTimesPerHourAsync(DateTime now, CancellationToken token)
        {
            string slotKey = BuildUnhideAttemptSlotKey(now);
            if (string.Equals(_state.LastUnhideHour, slotKey, StringComparison.Ordinal))
            {
                return;
            }
            // Only managed hidden listings that are known and not reported missing are tried.
            List<string> hiddenIds = _state.CurrentlyHidden
                .Where(id => !_state.ReportedMissing.Contains(id) &&
                    _state.KnownItemServers.ContainsKey(id) &&
                    IsManagedListingForCurrentMode(id, _state.KnownItemServers[id]))
                .ToList();
            // With nothing hidden the slot is not consumed, so a listing hidden later in the same
            // quarter hour is still tried in it.
            if (hiddenIds.Count == 0)
            {
                return;
            }
            // The slot is saved before any listing is tried, so a crash or failure mid-loop does
            // not retry within the same quarter hour.
            _state.LastUnhideHour = slotKey;
            _stateStore.Save(_state);
            int unhidden = 0;
            foreach (string id in hiddenIds)
            {
                token.ThrowIfCancellationRequested();
                string server = NormalizeServer(_state.KnownItemServers[id]);
                UnhideResult result = await UnhideListingAsync(id, token);
                if (result.Success)
                {
                    unhidden++;
                    _log("숨김 해제 성공: " + server);
                }
                else if (result.AdminRestricted)
                {
                    _log("관리자 숨김이라 자동으로 해제할 수 없습니다: " + server + " / " + OneLine(result.Message));
                }
                else
                {
                    _log("숨김 해제 실패: " + server + " / " + OneLine(result.Message));
                }
            }
            // The list is scanned again only when at least one listing was unhidden.
            if (unhidden > 0)
            {
                await ScanInventoryAsync(token);
                RefreshInventoryStatus();
                PublishStatus();
            }
        }

        /// <summary>
        /// Finds the listing's row, clicks its unhide control and waits up to 15 seconds for the
        /// row to lose the hidden mark. An alert naming an administrator is reported as an admin
        /// restriction.
        /// </summary>
        private async Task<UnhideResult> UnhideListingAsync(string itemId, CancellationToken token)
        {
            string id = KeepDigits(itemId);
            if (id.Length == 0)
            {
                return UnhideResult.Failed("잘못된 상품 번호입니다.");
            }
            int page = 0;
            // At least page 1 is always read, and never more than MaximumListingScanPages pages.
            int lastPage = Math.Min(MaximumListingScanPages, Math.Max(1, _lastKnownListingPage));
            for (int candidatePage = 1; candidatePage <= lastPage && page == 0; candidatePage++)
            {
                PageItems pageItems = await ReadPageItemsAsync(candidatePage, token, false, true);
                if (!pageItems.LoggedIn)
                {
                    throw new LoginRequiredException();
                }
                ListingItem item = pageItems.Items.FirstOrDefault(value => string.Equals(value.Id, id, StringComparison.Ordinal));
                if (item != null)
                {
                    if (!item.Hidden)
                    {
                        // A listing found without the hidden mark already counts as a success, not
                        // a failure.
                        return UnhideResult.Ok("이미 숨김 해제된 글입니다.");
                    }
                    page = candidatePage;
                }
                else if (pageItems.Items.Count == 0)
                {
                    // An empty page ends the search early, as no later page is expected to hold
                    // the listing.
                    break;
                }
            }
            if (page == 0)
            {
                return UnhideResult.Failed("판매목록에서 숨김 글을 찾지 못했습니다.");
            }

            // Continuations run asynchronously so completing the alert from the dialog event does
            // not run the awaiting code on the event's thread.
            var alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string> dialogHandler = delegate (string type, string message)
            {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    alert.TrySetResult(message ?? "");
                }
            };
            const string rowScript =
                "var inputs=document.querySelectorAll('input[name=\"check[]\"]');var row=null;" +
                "for(var i=0;i<inputs.length;i++){if(String(inputs[i].value)===id){row=inputs[i].closest('tr');break;}}";
            // The handler and auto-accept are set before the click, so an alert raised by the
            // unhide request is captured and dismissed instead of blocking the page.
            _client.DialogOpened += dialogHandler;
            _client.AutoAcceptDialogs = true;
            try
            {
                // The id holds only digits, so it goes into the quoted script literal without
                // escaping.
                string clicked = await _client.EvaluateStringAsync(
                    "(function(){var id='" + id + "';" + rowScript +
                    "if(!row)return 'missing-row';" +
                    "if(String(row.innerText||row.textContent||'').indexOf('숨김상태')<0)return 'not-hidden';" +
                    "function text(n){return String(n&&(n.value||n.innerText||n.textContent||n.getAttribute('title'))||'').replace(/\\s+/g,'');}" +
                    "var controls=row.querySelectorAll('a,button,input[type=button],input[type=submit]');" +
                    "for(var j=0;j<controls.length;j++){var control=controls[j];" +
                    "var meta=(String(control.className||'')+' '+String(control.getAttribute('href')||'')+' '+String(control.getAttribute('onclick')||'')+' '+String(control.getAttribute('data-action')||'')).toLowerCase();" +
                    "if(meta.indexOf('reregist')>=0||meta.indexOf('delete')>=0)continue;" +
                    "if(text(control).indexOf('숨김해제')>=0||/unhide|hide_?(?:cancel|off|release)/.test(meta)){control.click();return 'clicked';}}" +
                    "return 'missing-unhide-control';})()",
                    token);
                if (string.Equals(clicked, "not-hidden", StringComparison.Ordinal))
                {
                    return UnhideResult.Ok("이미 숨김 해제된 글입니다.");
                }
                if (!string.Equals(clicked, "clicked", StringComparison.Ordinal))
                {
                    return UnhideResult.Failed("숨김 해제 버튼을 찾지 못했습니다(" + (clicked ?? "응답 없음") + ")");
                }
                bool released = await _client.WaitForConditionAsync(
                    "(function(){var id='" + id + "';" + rowScript +
                    "return !!row&&document.readyState!=='loading'&&String(row.innerText||row.textContent||'').indexOf('숨김상태')<0;})()",
                    TimeSpan.FromSeconds(15),
                    TimeSpan.FromMilliseconds(150),
                    token);
                // Only an alert raised by the end of the wait is read, and the wait is never
                // extended for one.
                string message = alert.Task.IsCompleted ? await alert.Task : "";
                // The admin check comes before the release check, so an administrator alert is
                // reported as a restriction even if the row also changed.
                if (Regex.IsMatch(message, "관리자|운영자|운영\\s*정책|이용\\s*제한"))
                {
                    return UnhideResult.Admin(message);
                }
                if (released)
                {
                    return UnhideResult.Ok(string.IsNullOrWhiteSpace(message) ? "숨김 해제 완료" : message);
                }
                return UnhideResult.Failed(string.IsNullOrWhiteSpace(message) ? "숨김 해제 여부를 확인하지 못했습니다." : message);
            }
            finally
            {
                _client.AutoAcceptDialogs = false;
                _client.DialogOpened -= dialogHandler;
            }
        }

        // ----- Customer inquiry -----

        /// <summary>
        /// Opens the customer-centre inquiry form, selects the "기타" category when offered, fills
        /// the subject and the draft, and submits it with a trusted click. A confirmed submission
        /// is recorded in the receipt store and reported through the completion callback. Errors
        /// are logged, never thrown.
        /// </summary>
        private async Task PrepareCustomerInquiryFormAsync(string inquiryText)
        {
            // Kept in a local so the handler is removed from, and the window restored on, the same
            // client it was attached to.
            CdpClient client = _client;
            if (client == null || !client.IsConnected)
            {
                _log("고객센터 기타문의 준비 실패: 브라우저가 연결되어 있지 않습니다.");
                return;
            }
            var alert = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Action<string, string> dialogHandler = delegate (string type, string message)
            {
                if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase))
                {
                    alert.TrySetResult(message ?? "");
                }
            };
            // One two-minute limit covers navigation, filling, clicking and the confirmation wait
            // together.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
            {
                CancellationToken token = timeout.Token;
                bool restoredForClick = false;
                client.DialogOpened += dialogHandler;
                try
                {
                    await client.NavigateAsync(CustomerInquiryUrl, token);
                    if (!await client.WaitForConditionAsync(
                            "document.readyState !== 'loading' && !!document.querySelector('form textarea')",
                            TimeSpan.FromSeconds(20),
                            token))
                    {
                        // A missing form is checked against the login state, and a failed check
                        // clears the confirmed-login flag.
                        if (!await IsLoggedInAsync(token))
                        {
                            _hasConfirmedLogin = false;
                            _log("고객센터 기타문의 준비 실패: 로그인이 확인되지 않습니다.");
                            return;
                        }
                        _log("고객센터 기타문의 준비 실패: 문의 작성 화면을 불러오지 못했습니다.");
                        return;
                    }
                    string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(_serializer.Serialize(
                        new Dictionary<string, string> { { "subject", CustomerInquirySubject }, { "text", inquiryText ?? "" } })));
                    string filled = await client.EvaluateStringAsync(
                        "(function(){var d=JSON.parse(decodeURIComponent(escape(atob('" + payload + "'))));" +
                        "var area=document.querySelector('form textarea');var form=area?area.form:null;if(!form)return 'missing-form';" +
                        "function fire(n){n.dispatchEvent(new Event('input',{bubbles:true}));n.dispatchEvent(new Event('change',{bubbles:true}));}" +
                        "function label(n){var l=n.id?document.querySelector('label[for=\"'+n.id+'\"]'):null;return String((l&&l.textContent)||(n.parentNode&&n.parentNode.textContent)||'').replace(/\\s+/g,'');}" +
                        "var selects=form.querySelectorAll('select');for(var i=0;i<selects.length;i++){for(var j=0;j<selects[i].options.length;j++){if(String(selects[i].options[j].text||'').replace(/\\s+/g,'').indexOf('기타')>=0){selects[i].selectedIndex=j;fire(selects[i]);break;}}}" +
                        "var radios=form.querySelectorAll('input[type=radio]');for(var k=0;k<radios.length;k++){if(label(radios[k]).indexOf('기타')>=0){radios[k].checked=true;fire(radios[k]);break;}}" +
                        "var subject=form.querySelector('input[name*=\"subject\"],input[name*=\"title\"],input[id*=\"subject\"],input[id*=\"title\"]');if(subject&&!subject.value){subject.value=d.subject;fire(subject);}" +
                        "area.value=d.text;fire(area);return 'filled';})()",
                        token);
                    if (!string.Equals(filled, "filled", StringComparison.Ordinal))
                    {
                        _log("고객센터 기타문의 준비 실패: 문의 입력란을 찾지 못했습니다.");
                        return;
                    }
                    // The address before the click is kept so a navigation after submission can be
                    // detected.
                    string startHref = await client.EvaluateStringAsync("String(location.href)", token);
                    // Set just before the click so an alert raised on submission is dismissed and
                    // still captured by the handler.
                    client.AutoAcceptDialogs = true;
                    // A minimized background window takes no input, so it is shown for the click
                    // and minimized again afterwards.
                    restoredForClick = _config.BackgroundMode && await client.SetWindowVisibilityAsync(true, token);
                    string click = await client.ClickElementPhysicallyAsync(
                        "(function(){var area=document.querySelector('form textarea');var form=area?area.form:null;if(!form)return null;" +
                        "var controls=form.querySelectorAll('button,a,input[type=button],input[type=submit],input[type=image]');" +
                        "for(var i=0;i<controls.length;i++){var t=String(controls[i].value||controls[i].innerText||controls[i].textContent||controls[i].getAttribute('alt')||'').replace(/\\s+/g,'');" +
                        "if(/^(?:문의)?(?:접수|등록|작성완료|문의하기|보내기)(?:하기)?$/.test(t))return controls[i];}return null;})()",
                        token);
                    if (!click.StartsWith("physical-click:", StringComparison.Ordinal))
                    {
                        _log("고객센터 기타문의 준비 실패: 접수 버튼을 찾지 못했습니다(" + click + ")");
                        return;
                    }
                    // Serialized so the address becomes a quoted script string literal with its
                    // quotes and backslashes escaped.
                    string escapedHref = _serializer.Serialize(startHref ?? "");
                    bool left = await client.WaitForConditionAsync(
                        "String(location.href) !== " + escapedHref + " && document.readyState !== 'loading'",
                        TimeSpan.FromSeconds(20),
                        token);
                    string message = alert.Task.IsCompleted ? await alert.Task : "";
                    // Submission counts as confirmed on an explicit completion alert, or on
                    // leaving the form page without an alert that reads as an error or an input
                    // prompt.
                    bool confirmed = Regex.IsMatch(message, "(?:접수|등록|작성).*(?:완료|되었습니다)")
                        || (left && !Regex.IsMatch(message, "실패|오류|입력|선택|확인해\\s*주"));
                    if (!confirmed)
                    {
                        _log("고객센터 기타문의 접수를 확인하지 못했습니다" +
                            (string.IsNullOrWhiteSpace(message) ? "." : ": " + OneLine(message)));
                        return;
                    }
                    // A failure to read the account id is ignored; the receipt is still recorded
                    // with an empty id.
                    string accountId = "";
                    try
                    {
                        AccountCredential credential = AccountCredentialStore.Load(_config.CredentialIndex);
                        if (credential != null)
                        {
                            accountId = credential.UserId;
                            credential.Clear();
                        }
                    }
                    catch
                    {
                    }
                    // Recorded only after the submission was confirmed.
                    CustomerInquiryReceiptStore.Record(KoreaNow(), accountId, inquiryText);
                    _log("고객센터 기타문의 접수를 완료했습니다: 물품번호 " +
                        CustomerInquiryReceiptStore.ExtractProductNumbers(inquiryText).Count.ToString(CultureInfo.InvariantCulture) + "개");
                    _customerInquiryCompleted?.Invoke();
                }
                catch (OperationCanceledException)
                {
                    // No outside token is passed, so cancellation here can only be the two-minute
                    // timeout.
                    _log("고객센터 기타문의 준비 시간이 초과되었습니다.");
                }
                catch (Exception ex)
                {
                    _log("고객센터 기타문의 준비 실패: " + ex.Message);
                }
                finally
                {
                    client.AutoAcceptDialogs = false;
                    client.DialogOpened -= dialogHandler;
                    // CancellationToken.None is used because the two-minute token may already be
                    // cancelled, and the window must still be minimized again.
                    if (restoredForClick) await client.SetWindowVisibilityAsync(false, CancellationToken.None);
                }
            }
        }
    }
}
