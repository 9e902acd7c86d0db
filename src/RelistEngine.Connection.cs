using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist {
    internal sealed partial class RelistEngine : IDisposable {
        private async Task<string> ReadNordExtensionRoutedPublicIpAsync(
            CdpClient client,
            CancellationToken token)
        {
            string returnUrl = "";

            try
            {
                try
                {
                    returnUrl = await client.EvaluateStringAsync("String(location.href || '')", token);
                    string bypassUrl =
                        "https://api.ipify.org?format=json&_nord=" +
                        DateTime.UtcNow.Ticks.ToString(
                            CultureInfo.InvariantCulture);
                    await client.NavigateAsync(bypassUrl, token, false);

                    if (await client.WaitForConditionAsync(
                            "document.readyState !== 'loading' && !!document.body",
                            TimeSpan.FromSeconds(8),
                            TimeSpan.FromMilliseconds(100),
                            token))
                    {
                        string bodyText = await client.EvaluateStringAsync(
                            "String(document.body && " +
                            "(document.body.innerText || document.body.textContent) || '')",
                            token);
                        string bodyIp = PublicIpProbe.ParseIpv4(bodyText);
                        if (!string.IsNullOrWhiteSpace(bodyIp))
                        {
                            return bodyIp;
                        }
                    }

                    string response = await client.EvaluateStringAsync(
                        PublicIpProbe.BrowserProbeScript,
                        token);
                    return PublicIpProbe.ParseIpv4(response);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    return "";
                }
            }
            finally
            {
                if (client.IsConnected)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(returnUrl) ||
                            returnUrl.IndexOf(
                                "itemmania.com",
                                StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            returnUrl =
                                "https://www.itemmania.com/portal/user/p_login_form.html?returnUrl=" +
                                Uri.EscapeDataString(
                                    "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=");
                        }
                        await client.NavigateAsync(returnUrl, token, false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task<bool> TryStartNordVpnConnectionAsync(
            CdpClient client,
            CancellationToken token)
        {
            bool openedPopup = false;

            try
            {
                try
                {
                    await client.NavigateAsync(
                        "chrome-extension://fjoaledfpmneenckfbpdfhkmimnjocfa/index.html",
                        token,
                        false);
                    openedPopup = true;

                    if (!await client.WaitForConditionAsync(
                            "document.readyState !== 'loading' && !!document.body",
                            TimeSpan.FromSeconds(8),
                            TimeSpan.FromMilliseconds(120),
                            token))
                    {
                        return false;
                    }

                    string result = await client.EvaluateStringAsync(
                        "(function(){" +
                        "function visible(n){" +
                        "if(!n)return false;var s=getComputedStyle(n);" +
                        "return s.display!=='none'&&s.visibility!=='hidden'&&" +
                        "n.getClientRects().length>0;}" +
                        "var nodes=document.querySelectorAll(" +
                        "'button,[role=button],a,input[type=button],input[type=submit]');" +
                        "for(var i=0;i<nodes.length;i++){" +
                        "var n=nodes[i];if(!visible(n)||n.disabled)continue;" +
                        "var t=(String(n.innerText||n.textContent||n.value||'')+' '+" +
                        "String(n.getAttribute('aria-label')||'')+' '+" +
                        "String(n.getAttribute('title')||'')).replace(/\\s+/g,' ').trim();" +
                        "if(/disconnect|연결 해제/i.test(t))return 'already';" +
                        "if(/quick\\s*connect|secure my connection|connect|연결/i.test(t)){" +
                        "n.click();return 'clicked';}}" +
                        "return 'not-found';})()",
                        token);

                    return string.Equals(
                        result,
                        "clicked",
                        StringComparison.OrdinalIgnoreCase) ||
                           string.Equals(
                        result,
                        "already",
                        StringComparison.OrdinalIgnoreCase);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                    return false;
                }
            }
            finally
            {
                if (openedPopup && client.IsConnected)
                {
                    try
                    {
                        await client.NavigateAsync(
                            "https://www.itemmania.com/portal/user/p_login_form.html?returnUrl=" +
                            Uri.EscapeDataString(
                                "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType="),
                            token,
                            false);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch
                    {
                    }
                }
            }
        }

        private async Task ShowNordVpnSetupAsync(CdpClient client, CancellationToken token)
        {
            ChromeLauncher.SetPortBackgroundMode(_config.DebugPort, false);
            await client.SetWindowVisibilityAsync(true, token, true);

            string currentUrl = await client.EvaluateStringAsync(
                "String(location.href || '')",
                token);
            if (currentUrl.IndexOf(
                    "nordvpn.com",
                    StringComparison.OrdinalIgnoreCase) < 0 &&
                currentUrl.IndexOf(
                    "chromewebstore.google.com",
                    StringComparison.OrdinalIgnoreCase) < 0)
            {
                await client.NavigateAsync(
                    "https://chromewebstore.google.com/detail/vpn-for-chrome-nordvpn-pr/fjoaledfpmneenckfbpdfhkmimnjocfa",
                    token,
                    false);
            }

            SetConnectionStatus("NordVPN 설정 필요");
            if (!_vpnSetupGuidanceLogged)
            {
                _log("이 계정 전용 브라우저에 NordVPN 확장을 설치하고 로그인한 뒤, 전용 IP 또는 사용할 서버에 연결해 주세요.");
                _log("NordVPN 모드는 확장에서 선택한 마지막 서버를 유지하며, 재연결 시 다른 서버를 자동 검색하지 않습니다.");
                _vpnSetupGuidanceLogged = true;
            }
        }

        private async Task<bool> EnsureProtonVpnReadyAsync(CancellationToken token, bool showSetupPage)
        {
            if (!_config.VpnEnabled)
            {
                ProtonVpnServerCoordinator.Release(_config.Index);
                _hasConfirmedVpn = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "-";
                ResetConnectionMetrics();
                return true;
            }

            CdpClient client = _client;
            if (client == null || !client.IsConnected)
            {
                _hasConfirmedVpn = false;
                ResetConnectionMetrics();
                return false;
            }

            if (!ChromeLauncher.IsProtonVpnExtensionInstalled(
                    _config.ChromeProfileFolder))
            {
                ProtonVpnServerCoordinator.Release(_config.Index);
                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "-";
                ResetConnectionMetrics();
                SetConnectionStatus("Proton VPN 설치 필요");
                if (showSetupPage)
                {
                    await ShowProtonVpnSetupAsync(client, token);
                }
                else if (!_vpnSetupGuidanceLogged)
                {
                    _log("Proton VPN 확장 프로그램이 설치되지 않았습니다. [선택 계정 로그인]을 눌러 설치를 진행해 주세요.");
                    _vpnSetupGuidanceLogged = true;
                }
                return false;
            }

            bool latencyReselection = _vpnLatencyReselectionRequested;
            DateTime hourNow = KoreaNow();
            string currentPreferredSelectionHour = hourNow.ToString("yyyyMMddHH");
            if (!string.Equals(
                    _lastPreferredVpnServerSelectionHour,
                    currentPreferredSelectionHour,
                    StringComparison.Ordinal))
            {
                bool hourChanged =
                    !string.IsNullOrWhiteSpace(_lastPreferredVpnServerSelectionHour);
                _lastPreferredVpnServerSelectionHour =
                    currentPreferredSelectionHour;
                _preferredVpnServerSelected = false;
                _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
                _preferredVpnServerSelectionFailureLogged = false;
                if (hourChanged)
                {
                    InvalidateLoginForVpnRouteChange(
                        "정각 VPN 서버 재선택으로 기존 로그인 상태를 다시 확인합니다.");
                    _stateStore.Save(_state);
                    _log("정각이 되어 다른 계정 서버를 제외한 최신 한국 서버 부하를 다시 확인합니다.");
                }
            }

            if (latencyReselection)
            {
                InvalidateLoginForVpnRouteChange(
                    "VPN 서버 변경 전 기존 로그인 상태를 초기화하고 연결 완료 후 자동 로그인합니다.");
                _vpnLatencyReselectionRequested = false;
                _preferredVpnServerSelected = false;
                _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
                _preferredVpnServerSelectionFailureLogged = false;
                _status.VpnServer = "재검색 중";
                SetConnectionStatus("VPN 응답 지연 · 최저 부하 서버 재검색 중");
            }

            if (!_preferredVpnServerSelected &&
                DateTime.UtcNow >= _nextPreferredVpnServerSelectionAttemptUtc)
            {
                bool preferredSelected =
                    await TrySelectPreferredProtonVpnServerAsync(client, token);
                _preferredVpnServerSelected = preferredSelected;

                if (!preferredSelected && !_hasConfirmedVpn)
                {
                    bool autoConnectRequested =
                        await TryStartProtonVpnConnectionAsync(client, token);
                    if (autoConnectRequested)
                    {
                        SetConnectionStatus("Proton VPN 자동 연결 요청됨");
                        _log("최저 부하 서버 선택이 지연되어 Proton VPN 자동 연결을 먼저 요청하고 연결 확인을 계속합니다.");
                    }
                }

                if (preferredSelected)
                {
                    _nextVpnLatencyReselectionAllowedUtc =
                        DateTime.UtcNow.AddMinutes(10);
                    if (latencyReselection)
                    {
                        ResetConnectionMetrics();
                    }
                }
            }

            if (_hasConfirmedVpn)
            {
                if (!ProtonVpnServerPreference.IsKnownServerDisplayName(_status.VpnServer))
                {
                    string refreshedServer =
                        await TryReadCurrentProtonVpnServerAsync(client, token);
                    if (ProtonVpnServerPreference.IsKnownServerDisplayName(refreshedServer))
                    {
                        _status.VpnServer = refreshedServer;
                    }
                }

                if (!ConfirmVpnServerAssignmentOrScheduleReselection())
                {
                    return false;
                }

                await RefreshConnectionMetricsAsync(token, false);
                return _hasConfirmedVpn;
            }

            try
            {
                if (!_hasConfirmedVpn)
                {
                    SetConnectionStatus("Proton VPN 연결 확인 중");
                    string probeUrl = await client.EvaluateStringAsync(
                        "String(location.href || '')",
                        token);
                    if (!string.Equals(
                            probeUrl,
                            "about:blank",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        await client.NavigateAsync("about:blank", token, false);
                        await client.WaitForConditionAsync(
                            "location.href === 'about:blank'",
                            TimeSpan.FromSeconds(10),
                            token);
                    }
                }

                string browserPublicIp = "";
                string stableVpnPublicIp = "";
                int stableVpnChecks = 0;
                int matchingAddressChecks = 0;
                int attempt = 0;
                DateTime deadlineUtc = DateTime.UtcNow.Add(
                    TimeSpan.FromSeconds(
                        showSetupPage
                            ? 60
                            : DefaultRoundDurationSeconds));
                do
                {
                    int currentAttempt = ++attempt;
                    if (currentAttempt > 1)
                    {
                        SetConnectionStatus("Proton VPN 자동 연결 대기 중 (" + currentAttempt + "회)");
                    }

                    string hostPublicIp =
                        await PublicIpProbe.GetHostPublicIpAsync(token);
                    string browserResponse = await client.EvaluateStringAsync(
                        PublicIpProbe.BrowserProbeScript,
                        token);
                    browserPublicIp = PublicIpProbe.ParseIpv4(browserResponse);

                    if (PublicIpProbe.IsVpnAddress(hostPublicIp, browserPublicIp))
                    {
                        if (string.Equals(
                                stableVpnPublicIp,
                                browserPublicIp,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            stableVpnChecks++;
                        }
                        else
                        {
                            stableVpnPublicIp = browserPublicIp;
                            stableVpnChecks = 1;
                        }

                        if (stableVpnChecks < 2)
                        {
                            SetConnectionStatus("Proton VPN 연결 안정화 확인 중");
                        }
                        else
                        {
                            bool publicIpChanged =
                                !string.Equals(
                                    _vpnPublicIp,
                                    browserPublicIp,
                                    StringComparison.OrdinalIgnoreCase);
                            if (publicIpChanged)
                            {
                                ResetConnectionMetrics();
                            }
                            _hasConfirmedVpn = true;
                            _vpnPublicIp = browserPublicIp;
                            _status.PublicIp = browserPublicIp;
                            if (_nextVpnLatencyReselectionAllowedUtc == DateTime.MinValue)
                            {
                                _nextVpnLatencyReselectionAllowedUtc =
                                    DateTime.UtcNow.AddMinutes(10);
                            }
                            _vpnSetupGuidanceLogged = false;
                            if (!ProtonVpnServerPreference.IsKnownServerDisplayName(_status.VpnServer))
                            {
                                string currentServer =
                                    await TryReadCurrentProtonVpnServerAsync(client, token);
                                if (ProtonVpnServerPreference.IsKnownServerDisplayName(currentServer))
                                {
                                    _status.VpnServer = currentServer;
                                }
                            }

                            if (!ConfirmVpnServerAssignmentOrScheduleReselection())
                            {
                                return false;
                            }

                            ChromeLauncher.SetPortBackgroundMode(
                                _config.DebugPort,
                                _config.BackgroundMode);
                            await client.SetWindowVisibilityAsync(
                                !_config.BackgroundMode,
                                token,
                                true);
                            SetConnectionStatus("Proton VPN 확인됨");
                            if (publicIpChanged)
                            {
                                _log("Proton VPN 브라우저 연결을 확인했습니다. 공인 IP: " + browserPublicIp);
                            }
                            await RefreshConnectionMetricsAsync(token, true);
                            await Task.Delay(TimeSpan.FromSeconds(1), token);
                            return _hasConfirmedVpn;
                        }
                    }
                    else
                    {
                        stableVpnPublicIp = "";
                        stableVpnChecks = 0;
                        if (!string.IsNullOrWhiteSpace(hostPublicIp) &&
                            !string.IsNullOrWhiteSpace(browserPublicIp))
                        {
                            matchingAddressChecks++;
                        }
                    }

                    TimeSpan remaining = deadlineUtc - DateTime.UtcNow;
                    if (remaining > TimeSpan.Zero)
                    {
                        await Task.Delay(
                            remaining < TimeSpan.FromSeconds(2.5)
                                ? remaining
                                : TimeSpan.FromSeconds(2.5),
                            token);
                    }
                }
                while (DateTime.UtcNow < deadlineUtc);

                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "확인 필요";
                ResetConnectionMetrics();

                if (matchingAddressChecks >= 2)
                {
                    SetConnectionStatus("Proton VPN 설정 필요");
                    if (showSetupPage)
                    {
                        await ShowProtonVpnSetupAsync(client, token);
                    }
                    else if (!_vpnSetupGuidanceLogged)
                    {
                        _log("Proton VPN 연결을 확인하지 못했습니다. 해당 계정 브라우저에서 한국 서버에 연결하면 자동으로 다시 진행합니다.");
                        _vpnSetupGuidanceLogged = true;
                    }
                }
                else
                {
                    SetConnectionStatus("Proton VPN 확인 재시도 중");
                    if (!_vpnSetupGuidanceLogged)
                    {
                        _log("공인 IP 확인 서버의 응답이 불안정하여 Proton VPN 연결을 잠시 후 자동으로 다시 확인합니다.");
                        _vpnSetupGuidanceLogged = true;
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
                _hasConfirmedVpn = false;
                _hasConfirmedLogin = false;
                _vpnPublicIp = "";
                _status.PublicIp = "-";
                _status.VpnServer = "확인 지연";
                ResetConnectionMetrics();
                SetConnectionStatus("Proton VPN 확인 지연");
                if (!_vpnSetupGuidanceLogged)
                {
                    _log("Proton VPN 연결 확인이 지연되어 잠시 후 자동으로 다시 시도합니다: " + ex.Message);
                    _vpnSetupGuidanceLogged = true;
                }
                return false;
            }
        }

        private async Task RefreshDirectPublicIpAsync(CancellationToken token)
        {
            if (_config.VpnEnabled || _client == null || !_client.IsConnected)
            {
                return;
            }

            bool force = string.IsNullOrWhiteSpace(_status.PublicIp) ||
                         string.Equals(_status.PublicIp, "-", StringComparison.Ordinal);
            await RefreshConnectionMetricsAsync(token, force);
        }

        private void ResetConnectionMetrics()
        {
            _recentConnectionLatencyMilliseconds.Clear();
            _nextConnectionProbeUtc = DateTime.MinValue;
        }

        private async Task RefreshConnectionMetricsAsync(CancellationToken token, bool force = false)
        {
            CdpClient client = _client;
            if (client == null ||
                !client.IsConnected ||
                (_config.VpnEnabled && !_hasConfirmedVpn))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            if (!force && now < _nextConnectionProbeUtc)
            {
                return;
            }

            _nextConnectionProbeUtc =
                now.AddSeconds(ConnectionProbeIntervalSeconds);
            try
            {
                string response = await client.EvaluateStringAsync(
                    PublicIpProbe.BrowserConnectionProbeScript,
                    token);
                string publicIp;
                int latencyMilliseconds;
                if (!PublicIpProbe.TryParseConnectionProbe(
                        response,
                        out publicIp,
                        out latencyMilliseconds))
                {
                    bool canFallbackToRoundTripLatency =
                        _config.VpnEnabled &&
                        VpnProviderSettings.IsNord(_config.VpnProvider) &&
                        _hasConfirmedVpn &&
                        !string.IsNullOrWhiteSpace(_vpnPublicIp);
                    if (!canFallbackToRoundTripLatency)
                    {
                        return;
                    }
                    string localLatencyResponse =
                        await client.EvaluateStringAsync(
                            PublicIpProbe.BrowserSameOriginLatencyProbeScript,
                            token);
                    latencyMilliseconds = PublicIpProbe.ParseLatencyMilliseconds(
                        localLatencyResponse);
                    if (latencyMilliseconds <= 0)
                    {
                        return;
                    }
                    publicIp = _vpnPublicIp;
                }

                string previousPublicIp = _status.PublicIp;
                bool publicIpChanged = !string.IsNullOrWhiteSpace(previousPublicIp) &&
                    !string.Equals(previousPublicIp, "-", StringComparison.Ordinal) &&
                    !string.Equals(previousPublicIp, publicIp, StringComparison.OrdinalIgnoreCase);
                if (publicIpChanged)
                {
                    _recentConnectionLatencyMilliseconds.Clear();
                }
                _status.PublicIp = publicIp;

                if (_config.VpnEnabled)
                {
                    string hostPublicIp =
                        await PublicIpProbe.GetHostPublicIpAsync(token);
                    if (!PublicIpProbe.IsVpnAddress(hostPublicIp, publicIp))
                    {
                        _hasConfirmedVpn = false;
                        _vpnPublicIp = "";
                        _status.VpnServer = "재연결 중";
                        _preferredVpnServerSelected = false;
                        _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
                        _lastPreferredVpnServerSelectionHour = "";
                        _preferredVpnServerSelectionFailureLogged = false;
                        _vpnLatencyReselectionRequested = false;
                        _nextVpnLatencyReselectionAllowedUtc = DateTime.MinValue;
                        _recentConnectionLatencyMilliseconds.Clear();
                        SetConnectionStatus(
                            VpnProviderSettings.DisplayName(_config.VpnProvider) +
                            " 재연결 확인 중");
                        _log(
                            "VPN 경로가 직접 연결로 변경되어 재등록을 잠시 멈추고 VPN 연결부터 다시 확인합니다. 현재 공인 IP: " +
                            publicIp);
                        return;
                    }

                    if (publicIpChanged)
                    {
                        _status.VpnServer = "확인 중";
                        _log(
                            VpnProviderSettings.DisplayName(_config.VpnProvider) +
                            " 공인 IP 변경을 감지해 표시를 갱신했습니다: " +
                            publicIp);
                    }
                    _vpnPublicIp = publicIp;
                }
                else if (publicIpChanged)
                {
                    _log("공인 IP 변경을 감지해 표시를 갱신했습니다: " + publicIp);
                }

                _recentConnectionLatencyMilliseconds.Enqueue(latencyMilliseconds);
                while (_recentConnectionLatencyMilliseconds.Count > 5)
                {
                    _recentConnectionLatencyMilliseconds.Dequeue();
                }

                int latencyTotal = 0;
                foreach (int value in _recentConnectionLatencyMilliseconds)
                {
                    latencyTotal += value;
                }
                int averageLatency = Math.Max(
                    1,
                    (int)Math.Round(
                        (double)latencyTotal /
                        _recentConnectionLatencyMilliseconds.Count));
                if (_config.VpnEnabled &&
                    !VpnProviderSettings.IsNord(_config.VpnProvider) &&
                    !_vpnLatencyReselectionRequested &&
                    VpnLatencyPolicy.ShouldRequestReselection(
                        averageLatency,
                        _recentConnectionLatencyMilliseconds.Count,
                        now,
                        _nextVpnLatencyReselectionAllowedUtc))
                {
                    _vpnLatencyReselectionRequested = true;
                    _status.Connection = "VPN 응답 지연 · 서버 재검색 대기";
                    _log(
                        "최근 평균 응답시간이 " +
                        averageLatency.ToString() +
                        "ms로 400ms를 초과했습니다. 이 계정의 진행 상태를 저장한 뒤 한국 VPN 서버를 다시 검색합니다.");
                }

                PublishStatus();
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
            }
        }

        private async Task ShowProtonVpnSetupAsync(CdpClient client, CancellationToken token)
        {
            ChromeLauncher.SetPortBackgroundMode(_config.DebugPort, false);
            await client.SetWindowVisibilityAsync(true, token, true);

            string currentUrl = await client.EvaluateStringAsync("String(location.href || '')", token);
            if (currentUrl.IndexOf("protonvpn.com", StringComparison.OrdinalIgnoreCase) < 0 &&
                currentUrl.IndexOf("proton.me", StringComparison.OrdinalIgnoreCase) < 0 &&
                currentUrl.IndexOf("chromewebstore.google.com", StringComparison.OrdinalIgnoreCase) < 0)
            {
                await client.NavigateAsync(
                    "https://protonvpn.com/ko/download-chrome-extension",
                    token,
                    false);
            }

            SetConnectionStatus("Proton VPN 설정 필요");
            if (!_vpnSetupGuidanceLogged)
            {
                _log("이 계정 전용 브라우저에 Proton VPN 확장을 설치하고 로그인한 뒤 한국 서버에 연결해 주세요.");
                _log("Proton VPN 자동 연결을 켜 두면 브라우저가 다시 시작되어도 자동재등록이 이어집니다. 설정 후 [선택 계정 로그인]을 다시 눌러 주세요.");
                _vpnSetupGuidanceLogged = true;
            }
        }

        private async Task<bool> EnsureConnectedAsync(CancellationToken token, bool launchIfMissing)
        {
            if (_client != null && _client.IsConnected)
            {
                await EnsureBrowserActiveForWorkAsync(token);
                if (_client == null || !_client.IsConnected)
                {
                    return false;
                }
                if (_browserModeChanged)
                {
                    try
                    {
                        if (await _client.SetWindowVisibilityAsync(
                                !_config.BackgroundMode,
                                token,
                                true))
                        {
                            _browserModeChanged = false;
                        }
                    }
                    catch
                    {
                    }
                }
                return true;
            }

            _browserModeChanged = false;

            ResetConnection();
            string returnPage = "https://www.itemmania.com/portal/user/p_login_form.html?" +
                                "returnUrl=" + Uri.EscapeDataString(
                                    "https://www.itemmania.com/myroom/sell/sell_regist.html?page=5&strRelationType=");

            ChromeConnection connection = ChromeLauncher.FindExisting(_config.DebugPort);
            if (connection == null && launchIfMissing)
            {
                connection = await ChromeLauncher.OpenOrFindAsync(
                    _config.DebugPort,
                    returnPage,
                    _config.ChromeProfileFolder,
                    _config.BackgroundMode,
                    _config.VpnEnabled,
                    _config.HighPerformanceMode,
                    token);
            }

            if (connection == null)
            {
                return false;
            }

            _client = new CdpClient(connection.WebSocketUrl);
            _client.DialogOpened += delegate(string type, string message)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    if (string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase) &&
                        IsCredentialRejectedMessage(message))
                    {
                        BlockAutomaticLoginForCredentialError(message);
                    }
                    _log(string.Equals(type, "alert", StringComparison.OrdinalIgnoreCase)
                        ? "안내 팝업을 자동 확인하고 작업을 계속합니다: " + OneLine(message)
                        : "사이트 메시지: " + OneLine(message));
                }
            };
            _client.InformationalPopupDismissed += delegate(string label)
            {
                _log("안내 팝업의 " + label + " 버튼을 자동으로 눌러 작업을 계속합니다.");
            };
            await _client.ConnectAsync(token);
            try
            {
                await _client.SendCommandAsync("Page.enable", new Dictionary<string, object>(), token);
            }
            catch (TimeoutException)
            {
            }

            _browserIdleResourceModeActive = false;
            bool idleResourceModeSupported = await _client.TrySetPageIdleResourceModeAsync(false, token);
            _browserIdleResourceModeUnavailable = !idleResourceModeSupported;
            await _client.TryAcceptDialogAsync(token);
            await _client.PrepareForLongRunningUseAsync(token);
            SetConnectionStatus("브라우저 연결됨");
            return true;
        }

        private async Task EnsureRequestedBrowserModeAsync(CancellationToken token)
        {
            if (_client != null && _client.IsConnected)
            {
                try
                {
                    if (await _client.SetWindowVisibilityAsync(!_config.BackgroundMode, token, true))
                    {
                        _browserModeChanged = false;
                    }
                }
                catch
                {
                }
                return;
            }

            await EnsureConnectedAsync(token, true);
        }

        private async Task CloseAutomationBrowserAsync(CancellationToken token)
        {
            await _browserLifecycleGate.WaitAsync(token);
            try
            {
                try
                {
                    await ChromeLauncher.CloseExistingAsync(_config.DebugPort, token);
                }
                catch
                {
                }
                finally
                {
                    ProtonVpnServerCoordinator.Release(_config.Index);
                    ResetConnection();
                }
            }
            finally
            {
                _browserLifecycleGate.Release();
            }
        }

        private async Task ApplyBrowserWindowModeAsync()
        {
            bool browserWorkStarted = false;
            try
            {
                await BeginBrowserWorkAsync(CancellationToken.None);
                browserWorkStarted = true;

                CdpClient client = _client;
                if (client == null || !client.IsConnected)
                {
                    return;
                }

                if (await client.SetWindowVisibilityAsync(
                        !_config.BackgroundMode,
                        CancellationToken.None,
                        true))
                {
                    _browserModeChanged = false;
                    return;
                }

                _log("브라우저 실행 모드를 설정값대로 복구하지 못했습니다.");
            }
            catch (Exception ex)
            {
                _log("브라우저 실행 모드 복구 실패: " + ex.Message);
            }
            finally
            {
                if (browserWorkStarted)
                {
                    EndBrowserWork();
                }
            }
        }

        private static bool IsOutOfMemoryError(Exception error)
        {
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is OutOfMemoryException)
                {
                    return true;
                }

                string message = current.Message ?? "";
                if (message.IndexOf(
                        "out of memory",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "not enough memory",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "insufficient memory",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "insufficient resources",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "page crashed",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "target crashed",
                        StringComparison.OrdinalIgnoreCase) >= 0 ||
                    message.IndexOf(
                        "메모리가 부족",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private async Task RecoverFromOutOfMemoryAsync(
            CancellationToken token,
            string proactiveReason = null)
        {
            lock (_proactiveMemoryRestartLock)
            {
                _memoryRestartInProgress = true;
            }

            try
            {
                _status.Connection = "메모리 정리 중";
                _status.RunState = "브라우저 새로 시작 중";
                _status.NextRun = "자동 복구 중";
                _status.NextRunUtcTicks = 0;
                PublishStatus();

                if (string.IsNullOrWhiteSpace(proactiveReason))
                {
                    _log("메모리 부족을 감지했습니다. 해당 계정 브라우저를 정리한 뒤 자동으로 다시 시작합니다.");
                }
                else
                {
                    _log(proactiveReason + " 해당 계정 브라우저를 정리한 뒤 자동으로 다시 시작합니다.");
                }

                try
                {
                    await ChromeLauncher.CloseExistingAsync(_config.DebugPort, token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch
                {
                }

                ResetConnection();
                ChromeLauncher.TerminateTrackedProcesses(_config.DebugPort);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();

                _state.NextRoundTicks = KoreaNow().Ticks;
                _stateStore.Save(_state);
                BeginAutomaticReconnect(
                    "메모리 정리를 완료했습니다. 중단된 자동재등록을 다시 이어갑니다.");
                await Task.Delay(TimeSpan.FromSeconds(1), token);
            }
            finally
            {
                CompleteMemoryRestart();
            }
        }

        private void ResetConnection()
        {
            _browserIdleResourceModeActive = false;
            _browserIdleResourceModeUnavailable = false;
            if (_client != null)
            {
                long receivedBytes = _client.NetworkReceivedBytes;
                if (receivedBytes > 0)
                {
                    Interlocked.Add(
                        ref _accumulatedBrowserNetworkReceivedBytes,
                        receivedBytes);
                }
                _client.Dispose();
                _client = null;
            }
            _browserMemoryPrepared = false;
            _autoLoginAttempted = false;
            _hasConfirmedLogin = false;
            _hasConfirmedVpn = false;
            _vpnPublicIp = "";
            _preferredVpnServerSelected = false;
            _nextPreferredVpnServerSelectionAttemptUtc = DateTime.MinValue;
            _lastPreferredVpnServerSelectionHour = "";
            _preferredVpnServerSelectionFailureLogged = false;
            _duplicateVpnServerReselectionLogged = false;
            _vpnLatencyReselectionRequested = false;
            _nextVpnLatencyReselectionAllowedUtc = DateTime.MinValue;
            _status.PublicIp = "-";
            _status.VpnServer = "-";
            ResetConnectionMetrics();
            SetConnectionStatus("연결 안 됨");
        }

        private void BeginAutomaticReconnect(string message)
        {
            bool firstInterruption = !_reconnectAfterInterruption;
            _reconnectAfterInterruption = true;
            _autoLoginAttempted = false;
            _browserMemoryPrepared = false;
            _hasConfirmedLogin = false;
            _vpnPublicIp = "";
            _status.PublicIp = "-";
            _status.Connection = "다시 재접속 중";
            _status.RunState = "다시 재접속 중";
            _status.NextRun = "자동 로그인 준비 중";
            _status.NextRunUtcTicks = 0;
            PublishStatus();
            if (firstInterruption)
            {
                _log(message);
            }
        }
    }
}
