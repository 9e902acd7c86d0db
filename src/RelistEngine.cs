using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    internal sealed partial class RelistEngine : IDisposable
    {
        private const int LastPage = 10;
        private const int MaximumListingScanPages = 100;
        /// <summary>
        /// The listing page counts as ready only when the DOM has finished loading, the path is the
        /// sell-registration page, and at least one table exists. A redirect to another page
        /// therefore keeps the wait going.
        /// </summary>
        internal const string ListingPageReadyCondition = "document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 && !!document.querySelector('table')";
        internal const int MaximumConfigurablePerServerPerHour = 150;
        /// <summary>
        /// Returns true only when the default hourly target and every per-server target are all
        /// below exclusiveMaximum. A maximum of 1 or less always gives false. An empty per-server
        /// map leaves the answer to the default target alone.
        /// </summary>
        internal bool HasHourlyTargetsBelow(int exclusiveMaximum)
        {
            if (exclusiveMaximum <= 1 || _hourlyTargetPerServer >= exclusiveMaximum)
            {
                return false;
            }
            foreach (int value in _serverHourlyTargets.Values)
            {
                if (value >= exclusiveMaximum)
                {
                    return false;
                }
            }
            return true;
        }
        private const int QuotaStateVersion = 153;
        private const double DefaultRoundDurationSeconds = 45;
        private const double RoundSafetyMarginSeconds = 15;
        private const string ListingBaseUrl = "https://www.itemmania.com/myroom/sell/sell_regist.html";
        private const string ProductRegistrationUrl = "https://www.itemmania.com/sell/?type=general";
        private const string LegacyAccountOneSeedPrefix = "account-one-catalog:";
        private const string DesiredListingSeedPrefix = "desired-listing:";
        private const int RecoveryRetryMinutes = 10;
        private const int RecoveryTemplateBackupIntervalSeconds = 30;
        private const int StandardInterItemDelayMilliseconds = 25;
        private const int HighPerformanceInterItemDelayMilliseconds = 10;
        /// <summary>
        /// High-performance mode shortens the pause between items from 25 ms to 10 ms.
        /// </summary>
        private int InterItemDelayMilliseconds => _config.HighPerformanceMode
            ? HighPerformanceInterItemDelayMilliseconds
            : StandardInterItemDelayMilliseconds;
        private const int InventoryAuditIntervalSeconds = 180;
        private const int InventoryAuditSuccessInterval = 180;
        private const int LargeMissingMinimumCount = 5;
        private const int LargeMissingPercentThreshold = 20;
        private const int LargeMissingVerificationCount = 2;
        private const int LargeMissingVerificationDelayMilliseconds = 700;
        private const int AutoPremiumMissingConfirmationSeconds = 20;
        private const int AutoPremiumPurchaseProtectionMinutes = 60;
        private const int AutoPremiumFailureRetryMinutes = 10;
        private const int AutoPremiumCandidateAttemptsPerCycle = 3;
        private const int AutoPremiumConfigurationAttemptsPerCandidate = 3;
        private const int AutoPremiumStableVerificationMilliseconds = 1000;
        private const int StandardProgressPublishIntervalMilliseconds = 400;
        private const int HighPerformanceProgressPublishIntervalMilliseconds = 650;
        /// <summary>
        /// High-performance mode publishes progress less often (650 ms instead of 400 ms), trading
        /// UI freshness for throughput.
        /// </summary>
        private int ProgressPublishIntervalMilliseconds => _config.HighPerformanceMode
            ? HighPerformanceProgressPublishIntervalMilliseconds
            : StandardProgressPublishIntervalMilliseconds;
        private const int ThroughputWindowSeconds = 60;
        private const int StandardConnectionProbeIntervalSeconds = 30;
        private const int HighPerformanceConnectionProbeIntervalSeconds = 60;
        /// <summary>
        /// High-performance mode probes the connection every 60 s instead of 30 s.
        /// </summary>
        private int ConnectionProbeIntervalSeconds => _config.HighPerformanceMode
            ? HighPerformanceConnectionProbeIntervalSeconds
            : StandardConnectionProbeIntervalSeconds;
        private const int HighPerformanceStateCheckpointMilliseconds = 750;
        private const int HighPerformanceInventoryRefreshMilliseconds = 1000;
        private const int ConnectionAverageSampleCount = 5;
        private const int PremiumListingMonitorIntervalSeconds = 60;
        private const int PurchaseApplicationMonitorIntervalSeconds = 10;
        private const int PremiumInspectionBrowserResumeLeadSeconds = 60;
        private const int PremiumInspectionBrowserResumeRetrySeconds = 15;
        private const string PublicPremiumOtherListingUrl = "https://www.itemmania.com/sell/list.html?search_game=5799&search_goods=etc";

        private volatile bool _premiumInspectionAccessAllowed;

        private readonly Action<string> _log;
        private readonly Action<EngineStatus> _statusChanged;
        private readonly AccountConfig _config;
        private int _hourlyTargetPerServer;
        private Dictionary<string, int> _serverHourlyTargets;
        private int _listingsPerServer;
        private readonly StateStore _stateStore;
        private readonly Action _customerInquiryCompleted;
        private readonly Action<PurchaseApplicationDetection> _purchaseApplicationDetected;
        private readonly Action<string> _purchaseTradeCompleted;
        private volatile bool _purchaseApplicationAlertEnabled;
        private int _purchaseApplicationAlertVolume;
        private volatile bool _purchaseApplicationPopupEnabled;
        private readonly TimeZoneInfo _koreaTimeZone;
        private MacroState _state;
        private CancellationTokenSource _runCancellation;
        private Task _runTask;
        private Task _stopTask;
        private int _immediateRunRequested;
        private int _browserOpenOperations;
        private CancellationTokenSource _bodyImageReplacementCancellation;
        private Task _bodyImageReplacementTask;
        private CancellationTokenSource _titleCheckCancellation;
        private Task _titleCheckTask;
        private bool _proactiveMemoryRestartRequested;
        private bool _memoryRestartInProgress;
        /// <summary>
        /// Returns 'ok' or the first mismatch code, checked in a fixed order, so the code names the
        /// earliest failing field. numberKey strips commas and spaces, leading zeros and trailing
        /// fraction zeros. For example, "1,000.50" and "01000.5" both become "1000.5". Non-numeric
        /// text becomes '', so two non-numeric values compare equal. unitKey treats an empty unit
        /// and "1" as the same. The body is compared twice, in the visible editor and in the hidden
        /// user_text field, and both must match. When an image is required there must be exactly
        /// one. It must use an http(s) URL, or a pending PNG/JPEG data URL when that is allowed. It
        /// must sit alone in the first non-empty block, or before any text when stored-layout
        /// normalization is allowed. Paid-option fields that are present must equal 0, and
        /// compensation must be unchecked.
        /// </summary>
        private const string RegistrationContentValidationFunctionScript = "function validateRegistrationContent(form,e){function value(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++){if((nodes[i].type==='radio'||nodes[i].type==='checkbox')&&!nodes[i].checked)continue;if(String(nodes[i].value||'').length)return String(nodes[i].value||'');}var byId=id?document.getElementById(id):null;return byId?String(byId.value||''):'';}function exists(name,id){return !!(form.querySelector('[name=\"'+name+'\"]')||(id&&document.getElementById(id)));}function checked(name,id){var nodes=form.querySelectorAll('[name=\"'+name+'\"]');for(var i=0;i<nodes.length;i++)if(nodes[i].checked)return true;var byId=id?document.getElementById(id):null;return !!(byId&&byId.checked);}function clean(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}return s.replace(/\\u00a0/g,' ').replace(/[\\u200b-\\u200d\\ufeff]/g,'').replace(/\\s+/g,' ').trim();}function digits(v){return String(v||'').replace(/[^0-9]/g,'');}function numberKey(v){var s=String(v||'');try{s=s.normalize('NFKC');}catch(ignore){}s=s.replace(/[,\\s]/g,'');if(!/^\\d+(?:\\.\\d+)?$/.test(s))return '';var p=s.split('.');p[0]=p[0].replace(/^0+(?=\\d)/,'');if(p.length>1){p[1]=p[1].replace(/0+$/,'');}return p.length>1&&p[1].length?p[0]+'.'+p[1]:p[0];}function unitKey(v){var s=clean(v);return !s||s==='1'?'1':s;}function semantic(root){if(!root)return '';var clone=root.cloneNode(true);var images=clone.querySelectorAll('img');for(var i=images.length-1;i>=0;i--)images[i].parentNode.removeChild(images[i]);var blocks=clone.querySelectorAll('br,p,div,li,tr,td,blockquote,h1,h2,h3,h4,h5,h6');for(var j=0;j<blocks.length;j++)blocks[j].appendChild(document.createTextNode(' '));return clean(clone.innerText||clone.textContent||'');}function imagePrecedesBodyText(root,image){var walker=document.createTreeWalker(root,NodeFilter.SHOW_ELEMENT|NodeFilter.SHOW_TEXT,null,false);var node;while((node=walker.nextNode())){if(node===image)return true;if(node.nodeType===3&&clean(node.nodeValue).length)return false;}return false;}function imageLayoutValid(root,required,allowPending,allowStoredLayoutNormalization){if(!root)return false;var images=root.querySelectorAll('img[src]');if(!required)return images.length===0;if(images.length!==1)return false;var raw=String(images[0].getAttribute('src')||images[0].currentSrc||'');var valid=allowPending&&/^data:image\\/(?:png|jpe?g);base64,/i.test(raw);if(!valid){var source='';try{source=(new URL(raw,location.href)).href;}catch(ignore){}valid=/^https?:\\/\\//i.test(source)&&!/^(?:blob|data):/i.test(source);}if(!valid)return false;if(allowStoredLayoutNormalization)return imagePrecedesBodyText(root,images[0]);var first=null;for(var i=0;i<root.children.length;i++){var child=root.children[i];if(child.querySelector('img[src]')||clean(child.innerText||child.textContent||'').length){first=child;break;}}return !!(first&&first.contains(images[0])&&first.querySelectorAll('img[src]').length===1&&clean(first.innerText||first.textContent||'').length===0);}if(digits(value('game_code','game_code'))!==String(e.GameCode)||digits(value('server_code','server_code'))!==String(e.ServerCode))return 'target-code-mismatch';if(clean(value('user_goods','user_goods')).toLowerCase()!==String(e.UserGoods||'').toLowerCase())return 'goods-mismatch';if(!!e.ValidateServerText&&clean(e.ServerText)&&clean(value('server_code_text','server_code_text'))!==clean(e.ServerText))return 'server-text-mismatch';if(clean(value('user_goods_type','user_goods_type')).toLowerCase()!==String(e.GoodsType||'').toLowerCase())return 'goods-type-mismatch';if(clean(value('user_title','user_title'))!==clean(e.UserTitle))return 'title-mismatch';if(clean(value('user_character','user_character'))!==clean(e.CharacterName))return 'character-mismatch';if(checked('fixed_trade_subject','fixed_trade_subject')!==!!e.FixedTitle)return 'fixed-title-mismatch';if(unitKey(value('gamemoney_unit','gamemoney_unit'))!==unitKey(e.GamemoneyUnit))return 'money-unit-mismatch';if(String(e.GoodsType||'').toLowerCase()==='division'){if(numberKey(value('user_quantity_min','user_quantity_min'))!==numberKey(e.QuantityMin))return 'quantity-min-mismatch';if(numberKey(value('user_quantity_max','user_quantity_max'))!==numberKey(e.QuantityMax))return 'quantity-max-mismatch';if(numberKey(value('user_division_unit','user_division_unit'))!==numberKey(e.DivisionUnit))return 'division-unit-mismatch';if(numberKey(value('user_division_price','user_division_price'))!==numberKey(e.DivisionPrice))return 'division-price-mismatch';}else{var quantityRequired=String(e.UserGoods||'').toLowerCase()==='money';var quantityExists=exists('user_quantity','user_quantity');if(quantityRequired&&!quantityExists)return 'missing-quantity-field';if((quantityRequired||(quantityExists&&numberKey(e.Quantity)))&&numberKey(value('user_quantity','user_quantity'))!==numberKey(e.Quantity))return 'quantity-mismatch';if(numberKey(value('user_price','user_price'))!==numberKey(e.Price))return 'price-mismatch';}if(checked('discount_use','discount_use')!==!!e.DiscountUse)return 'discount-use-mismatch';if(e.DiscountUse){if(numberKey(value('discount_quantity','discount_quantity'))!==numberKey(e.DiscountQuantity))return 'discount-quantity-mismatch';if(numberKey(value('discount_quantity_cnt','discount_quantity_cnt'))!==numberKey(e.DiscountQuantityCount))return 'discount-count-mismatch';if(numberKey(value('discount_price','discount_price'))!==numberKey(e.DiscountPrice))return 'discount-price-mismatch';}var editor=form.querySelector('#editor .ql-editor,#editor .note-editable,.ql-editor,.note-editable');var hidden=document.getElementById('user_text')||form.querySelector('[name=\"user_text\"]');if(!editor||!hidden)return 'missing-content-fields';var hiddenRoot=document.createElement('div');hiddenRoot.innerHTML=String(hidden.value||'');if(semantic(editor)!==clean(e.BodyText)||semantic(hiddenRoot)!==clean(e.BodyText))return 'body-mismatch';if(!imageLayoutValid(editor,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization)||!imageLayoutValid(hiddenRoot,!!e.RequireImage,!!e.AllowPendingImage,!!e.AllowStoredImageLayoutNormalization))return 'image-layout-mismatch';var zeroFields=[['user_premium_time','user_premium_time'],['user_highlight_time','user_highlight_time'],['user_quickicon_use','user_quickicon_use'],['rereg_count','rereg_count']];for(var z=0;z<zeroFields.length;z++){if(exists(zeroFields[z][0],zeroFields[z][1])&&numberKey(value(zeroFields[z][0],zeroFields[z][1]))!=='0')return 'paid-option-mismatch';}if(exists('use_compensation','use_compensation')&&checked('use_compensation','use_compensation'))return 'compensation-mismatch';return 'ok';}";

        private CdpClient _client;
        private long _accumulatedBrowserNetworkReceivedBytes;
        private bool _disposed;
        private bool _sleepHeld;
        private bool _initialInventoryScanned;
        private bool _inventoryLoadedForSession;
        private int _successfulOperationsSinceInventoryAudit;
        private bool _autoPremiumRegistrationInProgress;
        private bool _autoPremiumBoundaryYieldRequested;
        private bool _autoPremiumPauseLogged;
        private bool _stateCheckpointPending;
        private bool _inventoryStatusRefreshPending;
        private bool _connectionUnavailableLogged;
        private bool _browserMemoryPrepared;
        private bool _browserModeChanged;
        private bool _browserIdleResourceModeActive;
        private bool _browserIdleResourceModeUnavailable;
        private int _browserWorkActivityCount;
        private bool _autoLoginAttempted;
        private bool _credentialLoginBlocked;
        private bool _credentialLoginBlockLogged;
        private bool _reconnectAfterInterruption;
        private bool _ipAccessRestrictionReconnectAttempted;
        private bool _hasConfirmedLogin;
        private bool _hasConfirmedVpn;
        private bool _vpnSetupGuidanceLogged;
        private bool _preferredVpnServerSelected;
        private bool _preferredVpnServerSelectionFailureLogged;
        private bool _duplicateVpnServerReselectionLogged;
        private bool _vpnLatencyReselectionRequested;
        private bool _premiumListingMonitorInProgress;
        private bool _premiumInspectionPauseLogged;
        private CancellationTokenSource _premiumStatisticsMonitorCancellation;
        private Task _premiumStatisticsMonitorTask;
        private int _relistRoundInProgress;
        private int _startPreparationPlanActive;
        private int _browserShutdownInProgress;
        internal bool IsPremiumStatisticsMonitorRunning
        {
            get
            {
                // The lock keeps the task reference and its completion check consistent with a
                // concurrent start or stop.
                lock (_premiumStatisticsMonitorLock)
                {
                    return _premiumStatisticsMonitorTask != null && !_premiumStatisticsMonitorTask.IsCompleted;
                }
            }
        }

        /// <summary>
        /// Revoking access cancels a running monitor and clears the inquiry deadline under the same
        /// lock. This way a later start schedules a fresh deadline instead of reusing the old one.
        /// </summary>
        internal void SetPremiumInspectionAccess(bool allowed)
        {
            _premiumInspectionAccessAllowed = allowed;
            if (!allowed)
            {
                lock (_premiumStatisticsMonitorLock)
                {
                    _premiumStatisticsMonitorCancellation?.Cancel();
                    _nextPremiumInquirySubmitUtc = DateTime.MinValue;
                }
            }
        }
        /// <summary>
        /// Only the inquiry-only profile is subject to the pause window, which is evaluated in
        /// Korea time.
        /// </summary>
        private bool IsPremiumInspectionPaused()
        {
            if (!_config.InquiryOnlyProfile)
            {
                return false;
            }
            AutoPremiumPauseSchedule schedule = PremiumInspectionPauseSettingsStore.GetSchedule();
            return AutoPremiumPausePolicy.IsPaused(
                KoreaNow(), schedule.Enabled, schedule.StartMinute, schedule.EndMinute);
        }

        private bool TryGetPremiumInspectionPauseEnd(out DateTime pauseEnd)
        {
            pauseEnd = DateTime.MinValue;
            if (!_config.InquiryOnlyProfile)
            {
                return false;
            }
            AutoPremiumPauseSchedule schedule = PremiumInspectionPauseSettingsStore.GetSchedule();
            return AutoPremiumPausePolicy.TryGetCurrentPauseEnd(
                KoreaNow(),
                schedule.Enabled,
                schedule.StartMinute,
                schedule.EndMinute,
                out pauseEnd);
        }

        private static string GetPremiumInspectionPauseRange()
        {
            AutoPremiumPauseSchedule schedule = PremiumInspectionPauseSettingsStore.GetSchedule();
            return AutoPremiumPausePolicy.FormatRange(schedule.StartMinute, schedule.EndMinute);
        }

        /// <summary>
        /// Used during the pause window to free memory; any other profile is left alone.
        /// </summary>
        private async Task SuspendPremiumInspectionBrowserForPauseAsync(CancellationToken token)
        {
            if (!_config.InquiryOnlyProfile)
            {
                return;
            }
            // A browser may still be running on the debug port without a live client, so the
            // process lookup is the fallback. A failed lookup is treated as no browser.
            bool usesTrackedBrowser = HasConnectedBrowser;
            if (!usesTrackedBrowser)
            {
                try
                {
                    usesTrackedBrowser = ChromeLauncher.FindExisting(_config.DebugPort) != null;
                }
                catch
                {
                    usesTrackedBrowser = false;
                }
            }
            // Clearing the resume throttle lets the first resume attempt after the pause run at
            // once.
            _nextPremiumInspectionBrowserResumeAttemptUtc = DateTime.MinValue;
            if (!usesTrackedBrowser)
            {
                return;
            }
            _log("제외시간 동안 메모리를 절약하기 위해 검열 전용 브라우저를 종료합니다.");
            try
            {
                await CloseAutomationBrowserAsync(token);
            }
            finally
            {
                // Tracked processes are terminated even when the graceful close throws or is
                // cancelled. Errors here are ignored so they do not hide the original exception.
                try
                {
                    ChromeLauncher.TerminateTrackedProcesses(_config.DebugPort);
                }
                catch
                {
                }
            }
            _log("검열 전용 브라우저를 종료했습니다. 제외시간 종료 1분 전에 자동으로 다시 준비합니다.");
        }

        /// <summary>
        /// Returns true once the browser is connected, logged in and VPN-confirmed. Attempts are
        /// throttled to one per RoundSafetyMarginSeconds (15 s), which matches the "15초" wording in
        /// the log messages.
        /// </summary>
        private async Task<bool> TryResumePremiumInspectionBrowserAsync(CancellationToken token)
        {
            if (IsReadyForAutoRelist)
            {
                _nextPremiumInspectionBrowserResumeAttemptUtc = DateTime.MinValue;
                return true;
            }
            DateTime now = DateTime.UtcNow;
            if (now < _nextPremiumInspectionBrowserResumeAttemptUtc)
            {
                return false;
            }
            // The next attempt time is set before trying, so a slow or throwing attempt still
            // counts toward the throttle.
            _nextPremiumInspectionBrowserResumeAttemptUtc = now.AddSeconds(RoundSafetyMarginSeconds);
            try
            {
                _log("제외시간 종료를 준비하기 위해 검열 전용 브라우저를 자동으로 다시 실행하고 로그인합니다.");
                await OpenBrowserAsync(token);
                if (IsReadyForAutoRelist)
                {
                    _nextPremiumInspectionBrowserResumeAttemptUtc = DateTime.MinValue;
                    _log("검열 전용 브라우저와 로그인을 미리 준비했습니다. 제외시간이 끝나면 카드 확인을 바로 시작합니다.");
                    return true;
                }
                _log("검열 전용 브라우저의 자동 로그인 준비가 아직 완료되지 않아 15초 후 다시 시도합니다.");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log("검열 전용 브라우저 자동 준비가 지연되어 15초 후 다시 시도합니다: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Requires admin access, the inquiry-only profile, other-listing review enabled and a
        /// ready session. The lock makes a second call a no-op while a monitor task is still
        /// running.
        /// </summary>
        internal void StartPremiumStatisticsMonitor()
        {
            if (!_premiumInspectionAccessAllowed || !_config.InquiryOnlyProfile || !_config.OtherListingReviewEnabled)
            {
                return;
            }
            if (!IsReadyForAutoRelist)
            {
                return;
            }
            lock (_premiumStatisticsMonitorLock)
            {
                if (_premiumStatisticsMonitorTask != null && !_premiumStatisticsMonitorTask.IsCompleted)
                {
                    return;
                }
                CancellationTokenSource cancellation = new CancellationTokenSource();
                _premiumStatisticsMonitorCancellation = cancellation;
                _premiumStatisticsMonitorTask = Task.Run(() => PremiumStatisticsMonitorLoopAsync(cancellation));
                // An existing deadline is kept, so stopping with preserveNextInquirySchedule and
                // restarting does not push the next inquiry further out.
                if (_nextPremiumInquirySubmitUtc <= DateTime.MinValue)
                {
                    _nextPremiumInquirySubmitUtc =
                        DateTime.UtcNow.AddMinutes(GetRandomCustomerInquiryIntervalMinutes());
                }
            }
            _log("프리미엄 검열 전용 자동 수집을 시작했습니다.");
        }

        /// <summary>
        /// The range is inclusive at both ends. For example, 30..60 gives width 31 and a result of
        /// 30 + (random % 31), so 30 through 60. A width of 1 or less, including a maximum below
        /// the minimum, returns the minimum.
        /// </summary>
        private static int GetRandomCustomerInquiryIntervalMinutes()
        {
            PremiumInquiryIntervalRange range =
                PremiumInquiryIntervalSettingsStore.GetRange();
            int width = range.MaximumMinutes - range.MinimumMinutes + 1;
            if (width <= 1)
            {
                return range.MinimumMinutes;
            }
            byte[] bytes = new byte[4];
            uint value;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            value = BitConverter.ToUInt32(bytes, 0);
            return range.MinimumMinutes + (int)(value % (uint)width);
        }

        /// <summary>
        /// DateTime.MinValue is the "no inquiry scheduled" marker and is reported as null.
        /// </summary>
        internal DateTime? GetNextCustomerInquiryTimeUtc()
        {
            lock (_premiumStatisticsMonitorLock)
            {
                return _nextPremiumInquirySubmitUtc > DateTime.MinValue
                    ? (DateTime?)_nextPremiumInquirySubmitUtc
                    : null;
            }
        }

        private void ScheduleNextCustomerInquiry()
        {
            lock (_premiumStatisticsMonitorLock)
            {
                _nextPremiumInquirySubmitUtc =
                    DateTime.UtcNow.AddMinutes(GetRandomCustomerInquiryIntervalMinutes());
            }
        }

        /// <summary>
        /// Without a ready session and a running monitor the deadline is cleared.
        /// StartPremiumStatisticsMonitor then sets a new one after login.
        /// </summary>
        internal void ResetCustomerInquirySchedule()
        {
            if (!IsReadyForAutoRelist || !IsPremiumStatisticsMonitorRunning)
            {
                lock (_premiumStatisticsMonitorLock)
                {
                    _nextPremiumInquirySubmitUtc = DateTime.MinValue;
                }
                _log("자동접수 간격을 저장했습니다. 접수 계정 로그인 후 타이머를 시작합니다.");
                return;
            }
            ScheduleNextCustomerInquiry();
            PremiumInquiryIntervalRange range =
                PremiumInquiryIntervalSettingsStore.GetRange();
            _log(
                "자동접수 간격을 " + range.MinimumMinutes.ToString(CultureInfo.InvariantCulture) + "~" +
                range.MaximumMinutes.ToString(CultureInfo.InvariantCulture) + "분으로 적용했습니다. 다음 접수는 " +
                _nextPremiumInquirySubmitUtc.ToLocalTime().ToString("HH:mm") + " 예정입니다.");
        }

        /// <summary>
        /// Cancellation is requested under the lock, but the task is awaited outside it, since
        /// await cannot occur inside a lock. Only cancellation is swallowed; other faults from the
        /// monitor task propagate to the caller.
        /// </summary>
        internal async Task StopPremiumStatisticsMonitorAsync(bool preserveNextInquirySchedule = false)
        {
            Task monitorTask = null;
            lock (_premiumStatisticsMonitorLock)
            {
                _premiumStatisticsMonitorCancellation?.Cancel();
                monitorTask = _premiumStatisticsMonitorTask;
            }
            // Pass preserveNextInquirySchedule to keep the pending deadline across a temporary
            // stop.
            if (!preserveNextInquirySchedule)
            {
                lock (_premiumStatisticsMonitorLock)
                {
                    _nextPremiumInquirySubmitUtc = DateTime.MinValue;
                }
            }
            if (monitorTask != null)
            {
                try
                {
                    await monitorTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private Task _customerInquiryPreparationTask;
        /// <summary>
        /// Checks run in a fixed order so the message names the first blocking condition. The lock
        /// allows only one preparation task at a time. Its reference is kept so the automatic
        /// inquiry path can await it.
        /// </summary>
        internal bool TryPrepareCustomerInquiryForm(string inquiryText, out string message)
        {
            if (!_premiumInspectionAccessAllowed)
            {
                message = "프리미엄 검열은 관리자 계정에서만 사용할 수 있습니다.";
                return false;
            }
            // Null, empty and whitespace-only text are all rejected as an empty draft.
            string draft = string.IsNullOrWhiteSpace(inquiryText) ? "" : inquiryText.Trim();
            if (draft.Length == 0)
            {
                message = "문의 문안이 비어 있습니다.";
                return false;
            }
            if (!_config.InquiryOnlyProfile)
            {
                message = "고객센터 문의는 검열 전용 프로필에서만 실행할 수 있습니다.";
                return false;
            }
            if (IsPremiumInspectionPaused())
            {
                message = "현재는 카드 확인·자동접수 제외 시간(" +
                    GetPremiumInspectionPauseRange() + ")입니다.";
                return false;
            }
            if (!IsReadyForAutoRelist)
            {
                message = "선택 계정의 브라우저 연결과 로그인을 먼저 완료해 주세요.";
                return false;
            }
            if (IsRunning)
            {
                message = "자동재등록 중에는 문의창을 열 수 없습니다. 해당 계정을 중지한 뒤 문의 문안을 열어 주세요.";
                return false;
            }
            lock (_customerInquiryPreparationLock)
            {
                if (_customerInquiryPreparationTask != null && !_customerInquiryPreparationTask.IsCompleted)
                {
                    message = "이미 고객센터 기타문의 화면을 준비하고 있습니다.";
                    return false;
                }
                _customerInquiryPreparationTask = Task.Run(
                    async () => await PrepareCustomerInquiryFormAsync(draft).ConfigureAwait(false));
            }
            message = "고객센터 기타문의 작성 화면 준비를 시작했습니다.";
            return true;
        }

        /// <summary>
        /// Product numbers shorter than 6 characters after normalization are dropped, and
        /// duplicates are removed with ordinal comparison. The result is an empty string when
        /// nothing qualifies or when reading the snapshot throws; callers treat an empty string as
        /// "skip".
        /// </summary>
        private string BuildCustomerInquiryDraft()
        {
            try
            {
                PremiumListingMonitorSnapshot snapshot =
                    PremiumListingMonitorStore.GetCombinedSnapshot(
                        AccountConfig.GetPremiumSourceAccountIndexes());
                // Entries from all premium source accounts are combined. Null entries are passed
                // through as a null product number for the normalizer to handle.
                string productLines = string.Join(
                    Environment.NewLine,
                    snapshot.Entries
                        .Select(entry => PremiumListingMonitorStore.NormalizeProductNumber(
                            entry == null ? null : entry.ProductNumber))
                        .Where(number => number.Length >= 6)
                        .Distinct(StringComparer.Ordinal)
                        .Select(number => "물품번호 : " + number));
                return productLines.Length == 0
                    ? ""
                    : productLines + Environment.NewLine + Environment.NewLine +
                      "게임대리 비거래 물품입니다 확인 후 조취부탁드립니다";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs only when admin access, the inquiry-only profile and review are enabled, outside
        /// the pause window, while logged in and not relisting or scanning, and once the deadline
        /// has passed.
        /// </summary>
        private async Task TryRunAutomaticCustomerInquiryIfDueAsync(CancellationToken token)
        {
            if (!_premiumInspectionAccessAllowed || !_config.InquiryOnlyProfile || !_config.OtherListingReviewEnabled)
            {
                return;
            }
            if (IsPremiumInspectionPaused())
            {
                return;
            }
            if (_client?.IsConnected == false || !_hasConfirmedLogin ||
                IsRunning || _premiumListingMonitorInProgress ||
                DateTime.UtcNow < _nextPremiumInquirySubmitUtc)
            {
                return;
            }
            string draft = BuildCustomerInquiryDraft();
            if (draft.Length == 0)
            {
                // An empty draft still advances the deadline, so the skip happens once per
                // interval rather than on every loop pass.
                ScheduleNextCustomerInquiry();
                PremiumInquiryIntervalRange range =
                    PremiumInquiryIntervalSettingsStore.GetRange();
                _log(
                    "프리미엄 자동 접수를 이번 한 번 건너뜁니다: 현재 검열에 저장된 물품번호가 없습니다. 다음 " +
                    range.MinimumMinutes.ToString(CultureInfo.InvariantCulture) + "~" +
                    range.MaximumMinutes.ToString(CultureInfo.InvariantCulture) +
                    "분 무작위 시간이 되면 카드 확인 후 자동 접수를 다시 실행합니다.");
                return;
            }
            // The deadline is moved forward before preparing the form, so a refused or failed
            // preparation waits a full random interval instead of retrying immediately.
            ScheduleNextCustomerInquiry();
            string message;
            if (!TryPrepareCustomerInquiryForm(draft, out message))
            {
                if (message.Length > 0)
                {
                    _log("프리미엄 자동 접수 준비 실패: " + message);
                }
                return;
            }
            Task preparationTask;
            lock (_customerInquiryPreparationLock)
            {
                preparationTask = _customerInquiryPreparationTask;
            }
            if (preparationTask != null)
            {
                try
                {
                    // Waiting here keeps this loop from starting another inquiry while the form is
                    // still being prepared.
                    await preparationTask.ConfigureAwait(false);
                    _log("프리미엄 검열 자동 접수 진행을 마쳤습니다. 다음 접수는 " +
                        _nextPremiumInquirySubmitUtc.ToLocalTime().ToString("HH:mm") + " 예정입니다.");
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
        internal bool IsRunning { get { return _runTask != null && !_runTask.IsCompleted; } }
        internal bool IsReplacingBodyImages { get { lock (_bodyImageReplacementLock) return _bodyImageReplacementTask != null && !_bodyImageReplacementTask.IsCompleted; } }
        internal bool IsCheckingTitles { get { lock (_titleCheckLock) return _titleCheckTask != null && !_titleCheckTask.IsCompleted; } }
        /// <summary>
        /// Other-listing review may run only when no image replacement, title check or relist round
        /// is active. It also needs the engine to be stopped, or waiting for its next scheduled
        /// round outside the high-speed state.
        /// </summary>
        internal bool IsIdleForOtherListingReview
        {
            get
            {
                if (IsReplacingBodyImages || IsCheckingTitles || Volatile.Read(ref _relistRoundInProgress) > 0)
                {
                    return false;
                }
                if (!IsRunning)
                {
                    return true;
                }
                return _status.NextRunUtcTicks > DateTime.UtcNow.Ticks &&
                       !string.Equals(_status.RunState, "고속 처리 중", StringComparison.Ordinal);
            }
        }
        /// <summary>
        /// The _immediateRunRequested check allows at most one pending immediate-run request. An
        /// immediate run is only offered while the engine is waiting for a future scheduled round.
        /// </summary>
        internal bool CanRequestImmediateRun
        {
            get
            {
                return IsRunning && IsReadyForAutoRelist &&
                       !IsReplacingBodyImages && !IsCheckingTitles &&
                       Volatile.Read(ref _relistRoundInProgress) == 0 &&
                       Volatile.Read(ref _immediateRunRequested) == 0 &&
                       _status.NextRunUtcTicks > DateTime.UtcNow.Ticks;
            }
        }

        internal bool OtherListingReviewEnabled { get { return _config.OtherListingReviewEnabled; } }
        internal void SetOtherListingReviewEnabled(bool enabled) { _config.OtherListingReviewEnabled = enabled; }
        /// <summary>
        /// The client field is read once into a local, so a concurrent swap cannot turn the null
        /// check and the IsConnected call into a null dereference.
        /// </summary>
        internal bool HasConnectedBrowser { get { CdpClient client = _client; return client != null && client.IsConnected; } }
        internal bool IsReadyForAutoRelist
        {
            get
            {
                // VPN confirmation is required only when VPN is enabled in the account config;
                // login confirmation is always required.
                return HasConnectedBrowser &&
                    (!_config.VpnEnabled || _hasConfirmedVpn) &&
                    _hasConfirmedLogin;
            }
        }
        /// <summary>
        /// Reports a restart that is either requested or already in progress. Both flags are read
        /// under one lock so callers never see a gap between the two states.
        /// </summary>
        internal bool HasPendingMemoryRestart { get { lock (_proactiveMemoryRestartLock) return _proactiveMemoryRestartRequested || _memoryRestartInProgress; } }
        internal DateTime LastMemoryRestartCompletedUtc { get { lock (_proactiveMemoryRestartLock) return _lastMemoryRestartCompletedUtc; } }
    }
}
