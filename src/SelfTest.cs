/*
 * Runs the application's built-in self-test and turns the outcome into a process exit code: 0 with
 * "SELF-TEST OK" on standard output, or a numeric code with a one-line message on standard error.
 * Run calls pure policy, parsing and normalization helpers across the engine, UI, license, update
 * and cloud-sync code with fixed inputs, then compares each result with hard-coded expectations.
 * Sections run top to bottom and stop at the first failure, so a later section only runs once
 * every earlier one has passed. Several sections reuse objects built earlier, such as the listing
 * templates, the serializer, the license documents, the account profiles and the schedule
 * reference time. Two components keep static state, the VPN server coordinator and the appearance
 * settings store, and the test resets or reconfigures each of them after use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Static holder for the self-test entry point. It has no fields, so everything the checks
    /// share lives in Run's local variables. Static state touched through the helpers is put back
    /// inside Run itself (see the coordinator resets and the final appearance configuration).
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Returns 0 only when every section passes; otherwise it returns the code of the first
        /// failing section. Codes are not unique (for example 75, 76, 42, 27, 7, 34, 37, 38, 39,
        /// 45, 46, 47, 78 and 80 each appear in more than one section), so the stderr message, not
        /// the number, identifies which check failed. Any exception thrown by a helper is caught
        /// below and reported as 9.
        /// </summary>
        internal static int Run()
        {
            // One try block wraps every section, so a throwing helper anywhere aborts the whole
            // run with exit code 9 instead of reaching later sections.
            try
            {
                // The machine's real physical memory is read only as a gate: 0 is treated as
                // detection failure (exit 17). The policy checks that follow pass explicit sizes,
                // so their expectations do not depend on the host.
                ulong physicalMemoryBytes = SystemMemoryInfo.GetTotalPhysicalMemoryBytes();
                if (physicalMemoryBytes == 0)
                {
                    Console.Error.WriteLine("System memory detection failed.");
                    return 17;
                }
                // Fixed memory sizes in bytes fed to the restart policy. The 4 GiB value is
                // declared as long and cast to ulong at each call site, so every call receives the
                // same unsigned byte count as the other sizes.
                ulong memory2GiB = 2UL * 1024UL * 1024UL * 1024UL;
                long memory4GiB = 4L * 1024L * 1024L * 1024L;
                ulong memory8GiB = 8UL * 1024UL * 1024UL * 1024UL;
                ulong memory16GiB = 16UL * 1024UL * 1024UL * 1024UL;
                ulong memory32GiB = 32UL * 1024UL * 1024UL * 1024UL;
                // The 4 GiB results are computed once here so that the range checks below can
                // compare both ends of each window against the same value.
                long thresholdFor4GiB = BrowserMemoryRestartPolicy.CalculatePerAccountThreshold((ulong)memory4GiB);
                long combinedThresholdFor4GiB = BrowserMemoryRestartPolicy.CalculateCombinedThreshold((ulong)memory4GiB);
                long combinedThresholdFor8GiB = BrowserMemoryRestartPolicy.CalculateCombinedThreshold(memory8GiB);
                long combinedThresholdFor16GiB = BrowserMemoryRestartPolicy.CalculateCombinedThreshold(memory16GiB);
                long combinedThresholdFor32GiB = BrowserMemoryRestartPolicy.CalculateCombinedThreshold(memory32GiB);
                ulong lowAvailableFor4GiB = BrowserMemoryRestartPolicy.CalculateLowAvailableThreshold((ulong)memory4GiB);
                // The per-account threshold is checked exactly: 1677721600 bytes is 1600 MiB for
                // both 2 GiB and 8 GiB, 1887436800 is 1800 MiB for 16 GiB, and 2097152000 is 2000
                // MiB for 32 GiB. The combined threshold is checked against 1 MiB windows instead
                // of exact values. 60% of 4 GiB (2576980377.6) falls inside the first window, 60%
                // of 8 GiB inside the second, and 55% of 16 GiB inside the third. For 32 GiB it
                // must be exactly 16 GiB. The low-available threshold for 4 GiB must land in a
                // window around 15% of 4 GiB (644245094).
                if (BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(memory2GiB) != 1677721600L ||
                    BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(memory8GiB) != 1677721600L ||
                    BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(memory16GiB) != 1887436800L ||
                    BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(memory32GiB) != 2097152000L ||
                    thresholdFor4GiB != 1677721600L ||
                    combinedThresholdFor4GiB < 2576351232L || combinedThresholdFor4GiB > 2577399808L ||
                    combinedThresholdFor8GiB < 5153751040L || combinedThresholdFor8GiB > 5154799616L ||
                    combinedThresholdFor16GiB < 9448718336L || combinedThresholdFor16GiB > 9449766912L ||
                    combinedThresholdFor32GiB != 17179869184L ||
                    lowAvailableFor4GiB < 643825664UL || lowAvailableFor4GiB > 644874240UL)
                {
                    Console.Error.WriteLine("Adaptive browser memory policy failed.");
                    return 23;
                }

                // A server with two channels and a selected channel. The checks below expect the
                // effective server code to be the selected channel's code ("24546"), not the
                // server's own code. Submission text must be the bare server name, while the
                // display names add the channel name with a space or with " > ".
                var marketplaceServer = new MarketplaceServerOption
                {
                    GameCode = "5952",
                    ServerCode = "24545",
                    Name = "Prontera",
                    SelectedChannelCode = "24546",
                    SelectedChannelName = "02",
                    SortOrder = 2,
                    ChannelSortOrder = 1
                };
                marketplaceServer.Channels.Add(new MarketplaceServerChannelOption { Code = "24545", Name = "01" });
                marketplaceServer.Channels.Add(new MarketplaceServerChannelOption { Code = "24546", Name = "02" });
                // The catalog key joins the game code and the effective code with "|".
                // ContainsServerCode must match the server code and every listed channel code, but
                // not an unrelated code. NormalizeServerName must trim the outer spaces and
                // collapse the inner run of spaces to one.
                if (marketplaceServer.EffectiveServerCode != "24546" ||
                    marketplaceServer.SubmissionServerText != "Prontera" ||
                    marketplaceServer.ExpectedDisplayName != "Prontera 02" ||
                    marketplaceServer.DisplayName != "Prontera > 02" ||
                    marketplaceServer.CatalogKey != "5952|24546" ||
                    !marketplaceServer.ContainsServerCode("24545") ||
                    !marketplaceServer.ContainsServerCode("24546") ||
                    marketplaceServer.ContainsServerCode("24547") ||
                    MarketplaceGameCatalog.NormalizeServerName("  Prontera   02  ") != "Prontera 02")
                {
                    Console.Error.WriteLine("Marketplace server/channel target mapping failed.");
                    return 62;
                }

                // The schedule uses a UTC timestamp. The next premium check must fall exactly 120
                // seconds after the last one.
                var lastCheckUtc = new DateTime(2026, 7, 29, 0, 0, 0, DateTimeKind.Utc);
                DateTime nextCheckUtc = AutoPremiumCheckPolicy.CalculateNextCheckUtc(lastCheckUtc);
                // IsDue is checked case by case. It must be due only when the first flag is true
                // and the second is false. With DateTime.MinValue as the fourth argument it is due
                // right away. When the third argument is earlier than the fourth it is not due,
                // and when they are equal it is due, so the boundary counts as reached.
                if (nextCheckUtc != lastCheckUtc.AddSeconds(120) ||
                    !AutoPremiumCheckPolicy.IsDue(true, false, lastCheckUtc, DateTime.MinValue) ||
                    AutoPremiumCheckPolicy.IsDue(false, false, lastCheckUtc, DateTime.MinValue) ||
                    AutoPremiumCheckPolicy.IsDue(true, true, lastCheckUtc, DateTime.MinValue) ||
                    AutoPremiumCheckPolicy.IsDue(true, false, lastCheckUtc, nextCheckUtc) ||
                    !AutoPremiumCheckPolicy.IsDue(true, false, nextCheckUtc, nextCheckUtc))
                {
                    Console.Error.WriteLine("Automatic premium boundary schedule policy failed.");
                    return 45;
                }

                // A null or empty alert must not be displayed, and neither may the "no deletion or
                // disappearance detected" text. A real missing-listing warning starting with "⚠"
                // must be displayed.
                if (MissingAlertVisibilityPolicy.ShouldDisplay(null) ||
                    MissingAlertVisibilityPolicy.ShouldDisplay("") ||
                    MissingAlertVisibilityPolicy.ShouldDisplay("삭제·사라짐 감지 없음") ||
                    !MissingAlertVisibilityPolicy.ShouldDisplay("⚠ 사라진 글: 네몬(마족)"))
                {
                    Console.Error.WriteLine("Missing item alert visibility policy failed.");
                    return 33;
                }

                // Four status snapshots share the same connection text and differ in run state,
                // alert text or per-server counters. The healthy one must raise no indicator. Each
                // of the other three must, so a warning can come from the alert text, from a
                // retry-after-error run state, or from a server counter whose state is "사라짐"
                // (disappeared).
                var healthyStatusIndicatorInput = new EngineStatus
                {
                    Connection = "VPN·로그인 확인됨",
                    RunState = "고속 처리 중",
                    Alert = "삭제·사라짐 감지 없음"
                };
                var vpnWarningStatusIndicatorInput = new EngineStatus
                {
                    Connection = "VPN·로그인 확인됨",
                    RunState = "서버별 남은 횟수 조정 중",
                    Alert = "계정 2에 저장된 원본 상품정보가 없습니다."
                };
                var registrationWarningStatusIndicatorInput = new EngineStatus
                {
                    Connection = "VPN·로그인 확인됨",
                    RunState = "재등록 오류 후 재시도 중",
                    Alert = "삭제·사라짐 감지 없음"
                };
                var serverCountWarningStatusIndicatorInput = new EngineStatus
                {
                    Connection = "VPN·로그인 확인됨",
                    RunState = "서버별 남은 횟수 조정 중",
                    Alert = "삭제·사라짐 감지 없음",
                    ServerCounts = new List<ServerCounter>
                    {
                        new ServerCounter { Server = "테스트(마족)", State = "사라짐" }
                    }
                };
                if (AccountStatusIndicatorPolicy.HasWarning(healthyStatusIndicatorInput) ||
                    !AccountStatusIndicatorPolicy.HasWarning(vpnWarningStatusIndicatorInput) ||
                    !AccountStatusIndicatorPolicy.HasWarning(registrationWarningStatusIndicatorInput) ||
                    !AccountStatusIndicatorPolicy.HasWarning(serverCountWarningStatusIndicatorInput))
                {
                    Console.Error.WriteLine("Sidebar account status indicator policy failed.");
                    return 75;
                }

                // Inputs for the sidebar's overall indicator. An input only needs Included,
                // BrowserConnected and Ready set to count as healthy; HasWarning or a false Ready
                // must pull the overall state to Warning.
                var healthyOverallStatusInput = new OverallAccountStatusInput
                {
                    Included = true,
                    BrowserConnected = true,
                    Ready = true
                };
                var warningOverallStatusInput = new OverallAccountStatusInput
                {
                    Included = true,
                    BrowserConnected = true,
                    Ready = true,
                    HasWarning = true
                };
                var pendingOverallStatusInput = new OverallAccountStatusInput
                {
                    Included = true,
                    BrowserConnected = true,
                    Ready = false
                };
                // Resolve must map null to Neutral and a single healthy account to Healthy. If
                // even one account in the list is warning or not yet ready, the result must be
                // Warning.
                if (OverallAccountStatusPolicy.Resolve(null) != OverallAccountIndicatorState.Neutral ||
                    OverallAccountStatusPolicy.Resolve(new[] { healthyOverallStatusInput }) != OverallAccountIndicatorState.Healthy ||
                    OverallAccountStatusPolicy.Resolve(new[] { healthyOverallStatusInput, warningOverallStatusInput }) != OverallAccountIndicatorState.Warning ||
                    OverallAccountStatusPolicy.Resolve(new[] { pendingOverallStatusInput }) != OverallAccountIndicatorState.Warning)
                {
                    Console.Error.WriteLine("Overall account status indicator policy failed.");
                    return 76;
                }

                // The tail-follow rule is checked on three flag pairs: (false, false) and (true,
                // true) must follow the tail, and (true, false) must keep the current viewport,
                // which the variable names describe as a manual scroll.
                bool userIsReadingPreviousSelfTestText = LogTextBoxViewport.ShouldFollowTailForSelfTest(false, false);
                bool latestSelfTestTextKeepsTail = LogTextBoxViewport.ShouldFollowTailForSelfTest(true, true);
                bool manualSelfTestScrollKeepsViewport = LogTextBoxViewport.ShouldFollowTailForSelfTest(true, false);
                if (!userIsReadingPreviousSelfTestText ||
                    !latestSelfTestTextKeepsTail ||
                    manualSelfTestScrollKeepsViewport)
                {
                    Console.Error.WriteLine("Account log tail-follow policy failed.");
                    return 56;
                }

                // Each log line carries a "[time] [account]" prefix. TryCreate must strip that
                // prefix and keep only the message text for the notification. Partial relist
                // failures and "disappeared from list" detections must classify as Warning, and an
                // unhide success as Success. Routine lines must not produce a notification at all:
                // login finished, a per-server relist success, a backup notice, a settings save
                // and "waiting for next run". Lines about a rise in the on-sale count or a new
                // trade number must classify as Transaction.
                string notificationMessage;
                DashboardNotificationKind notificationKind;
                if (!DashboardNotificationPolicy.TryCreate(
                        "[10:30:15] [계정 1] 겔마로스 일부 서버 재등록 실패",
                        out notificationMessage,
                        out notificationKind) ||
                    notificationMessage != "겔마로스 일부 서버 재등록 실패" ||
                    notificationKind != DashboardNotificationKind.Warning ||
                    !DashboardNotificationPolicy.TryCreate(
                        "[10:28:02] [계정 1] 숨김 해제 성공: 아스펠",
                        out notificationMessage,
                        out notificationKind) ||
                    notificationMessage != "숨김 해제 성공: 아스펠" ||
                    notificationKind != DashboardNotificationKind.Success ||
                    !DashboardNotificationPolicy.TryCreate(
                        "[10:27:00] [계정 1] 목록에서 사라진 글 감지: 아스펠",
                        out notificationMessage,
                        out notificationKind) ||
                    notificationKind != DashboardNotificationKind.Warning ||
                    DashboardNotificationPolicy.TryCreate(
                        "[10:26:00] [계정 1] 로그인 완료",
                        out notificationMessage,
                        out notificationKind) ||
                    DashboardNotificationPolicy.TryCreate(
                        "[10:25:00] [계정 1] 아스펠 서버 재등록 성공",
                        out notificationMessage,
                        out notificationKind) ||
                    DashboardNotificationPolicy.TryCreate(
                        "[10:24:00] [계정 1] 삭제 글 복구정보를 백업합니다.",
                        out notificationMessage,
                        out notificationKind) ||
                    DashboardNotificationPolicy.TryCreate(
                        "[10:23:00] [계정 1] 설정을 저장했습니다: 아이온2 · 기타 / 구매신청 음성 알림 사용",
                        out notificationMessage,
                        out notificationKind) ||
                    !DashboardNotificationPolicy.TryCreate(
                        "[10:22:45] [계정 1] 판매중 수량 증가 감지: 0개 → 1개 / 구매신청 알림",
                        out notificationMessage,
                        out notificationKind) ||
                    notificationMessage.IndexOf("판매중 수량 증가 감지", StringComparison.Ordinal) < 0 ||
                    notificationKind != DashboardNotificationKind.Transaction ||
                    !DashboardNotificationPolicy.TryCreate(
                        "[10:22:46] [계정 1] 신규 거래번호 감지 / 구매신청 알림 / 거래 2026080600000001",
                        out notificationMessage,
                        out notificationKind) ||
                    notificationMessage.IndexOf("신규 거래번호 감지", StringComparison.Ordinal) < 0 ||
                    notificationKind != DashboardNotificationKind.Transaction ||
                    DashboardNotificationPolicy.TryCreate(
                        "[10:22:31] [계정 1] 다음 실행까지 대기합니다.",
                        out notificationMessage,
                        out notificationKind))
                {
                    Console.Error.WriteLine("Dashboard notification classification failed.");
                    return 57;
                }

                // A manual review draft is built from a trade number with a leading "#", a seller
                // label and an item title. The checks below only require the draft to contain the
                // "거래번호: #..." line and the sentence asking whether the item is a non-transaction
                // good.
                string preparedDraft = NonTransactionReviewDraft.Build(
                    "#2026072602194323",
                    "판매자A",
                    "아이온2 기타 상품");
                // NormalizeTransactionNumber must drop "#", hyphens and spaces, leaving only
                // digits. Excluded-word matching takes a comma-separated list, so "기타" in the list
                // matches a title containing it, while unrelated words do not. Both excluded-word
                // stores must trim entries, drop empty ones and remove duplicates while keeping
                // first-seen order, then join the rest with ", ".
                if (NonTransactionReviewDraft.NormalizeTransactionNumber("#2026-0726 02194323") != "2026072602194323" ||
                    !NonTransactionReviewDraft.ContainsExcludedWord("아이온2 기타 상품", "무스펠, 기타") ||
                    NonTransactionReviewDraft.ContainsExcludedWord("아이온2 기타 상품", "로제, 천족") ||
                    AccountOtherListingReviewExcludedWordsStore.NormalizeWords(" 무스펠,기타,무스펠 ,, ") != "무스펠, 기타" ||
                    AccountPremiumListingExcludedWordsStore.NormalizeWords(" 무스펠, 보안팀,무스펠 ") != "무스펠, 보안팀" ||
                    !PremiumListingMonitorStore.ContainsExcludedTitle("보안팀 무스펠 판매", "보안팀, 경쟁") ||
                    PremiumListingMonitorStore.ContainsExcludedTitle("로제 프리미엄 판매", "보안팀, 경쟁") ||
                    preparedDraft.IndexOf("거래번호: #2026072602194323", StringComparison.Ordinal) < 0 ||
                    preparedDraft.IndexOf("비거래 물품에 해당하는지 확인", StringComparison.Ordinal) < 0)
                {
                    Console.Error.WriteLine("Manual review draft filtering failed.");
                    return 35;
                }

                // Shared per-keyword reservation counts, compared case-insensitively.
                // ReserveMatchingWord updates this dictionary, so it must outlive the loop for the
                // final count checks.
                var reservedPremiumCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                string[] premiumExclusionTitles =
                {
                    "레드팀 상품 1", "레드팀 상품 2",
                    "돼지팀 상품 1", "돼지팀 상품 2", "돼지팀 상품 3", "돼지팀 상품 4", "돼지팀 상품 5"
                };
                int premiumExclusionSent = 0;
                int premiumExclusionSkipped = 0;
                // Each title is offered once. A non-empty return means a keyword slot was newly
                // reserved and the title counts as sent. An empty return for a title that still
                // matches a keyword counts as skipped because that keyword's limit was reached.
                // Titles matching no keyword are counted in neither.
                for (int i = 0; i < premiumExclusionTitles.Length; i++)
                {
                    string newlyReserved = PremiumListingExclusionPolicy.ReserveMatchingWord(
                        premiumExclusionTitles[i],
                        "레드팀, 돼지팀",
                        reservedPremiumCounts);
                    if (newlyReserved.Length > 0)
                    {
                        premiumExclusionSent++;
                    }
                    else if (PremiumListingExclusionPolicy.GetMatchingWords(
                                 premiumExclusionTitles[i],
                                 "레드팀, 돼지팀").Count > 0)
                    {
                        premiumExclusionSkipped++;
                    }
                }
                // Two "레드팀" titles and five "돼지팀" titles give 5 sent and 2 skipped, with both
                // "레드팀" titles reserved but only three "돼지팀" ones. Those numbers are consistent
                // with at most three reservations per keyword.
                if (premiumExclusionSent != 5 ||
                    premiumExclusionSkipped != 2 ||
                    reservedPremiumCounts["레드팀"] != 2 ||
                    reservedPremiumCounts["돼지팀"] != 3)
                {
                    Console.Error.WriteLine("Per-keyword premium exclusion limit failed.");
                    return 37;
                }

                // A signature must change when a server counter is added. It must also be equal
                // for a clone, and different again once the clone's count changes from 1 to 2. The
                // clone must therefore copy the counter list deeply enough that editing it leaves
                // the baseline's signature as it was.
                var baseline = new EngineStatus();
                string baselineSignature = baseline.CreateSignature();
                baseline.ServerCounts.Add(new ServerCounter
                {
                    Game = "아이온2",
                    Server = "테스트(마족)",
                    Count = 1,
                    ExpectedPerHour = 10
                });
                string firstSignature = baseline.CreateSignature();
                EngineStatus changedSnapshot = baseline.Clone();
                changedSnapshot.ServerCounts[0].Count = 2;
                if (string.Equals(baselineSignature, firstSignature, StringComparison.Ordinal) ||
                    !string.Equals(firstSignature, baseline.Clone().CreateSignature(), StringComparison.Ordinal) ||
                    string.Equals(firstSignature, changedSnapshot.CreateSignature(), StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("Status change signature failed.");
                    return 34;
                }

                // The connection probe result has the form "ip|latency" and must split into the
                // address and 87 ms; it is checked together with the other IP checks further down.
                string parsedIp;
                int parsedLatency;
                bool connectionProbeParsed = PublicIpProbe.TryParseConnectionProbe("203.0.113.12|87", out parsedIp, out parsedLatency);
                string serverSelection;
                int serverSelectionKnown;
                int serverSelectionTotal;
                string serverLoad;
                // The selection result is pipe-separated and percent-encoded: "KR%232" must become
                // "KR#2" and "35%25" must become "35%". The two middle fields are the known and
                // total counts, 2 and 4.
                bool serverSelectionParsed = ProtonVpnServerPreference.TryParseSelectionResult(
                    "clicked|KR%232|2|4|35%25", out serverSelection, out serverSelectionKnown, out serverSelectionTotal, out serverLoad);
                // The explicit-server script receives display names. "Korea #23" must normalize to
                // "KR#23", and "확인 중" (still checking) must be dropped. The surviving names,
                // joined with "\n" and Base64-encoded from UTF-8, must appear verbatim inside the
                // generated script.
                string explicitServerScript = ProtonVpnServerPreference.BuildSelectKoreanServerScript(new List<string>
                {
                    "KR#17",
                    "Korea #23",
                    "확인 중"
                });
                string expectedExplicitServerBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("KR#17\nKR#23"));
                // The coordinator holds process-wide reservations, so it is cleared first to make
                // the outcome independent of earlier activity. Account 0 reserves KR#17. Account 1
                // must be refused that same server but may reserve KR#23.
                ProtonVpnServerCoordinator.ResetForSelfTest();
                bool firstAccountReserved = ProtonVpnServerCoordinator.Reserve(0, "KR#17");
                bool duplicateAccountReservationRejected = !ProtonVpnServerCoordinator.Reserve(1, "KR#17");
                bool differentAccountReserved = ProtonVpnServerCoordinator.Reserve(1, "KR#23");
                // Excluded servers are those held by other accounts. Account 0 must see only
                // KR#23, and account 2, which holds nothing, must see both reservations.
                List<string> firstExcluded = ProtonVpnServerCoordinator.GetExcludedServers(0);
                List<string> secondExcluded = ProtonVpnServerCoordinator.GetExcludedServers(2);
                // Confirm must succeed for the account that holds the reservation and fail for an
                // account that does not.
                bool firstConfirmed = ProtonVpnServerCoordinator.Confirm(0, "KR#17");
                bool staleConfirmationRejected = !ProtonVpnServerCoordinator.Confirm(2, "KR#17");
                // The reservations are cleared again so that no test reservation stays in the
                // coordinator after the section.
                ProtonVpnServerCoordinator.ResetForSelfTest();
                const string protonVpnExtensionUrl = "chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html";
                // The search script only runs on a logged-in extension view that has a search box.
                // It types each term in turn through the native HTMLInputElement value setter and
                // then fires input and change events, so a page framework that listens for those
                // events sees the new value. After each term it polls up to four times at 150 ms
                // intervals for a Korean server marker. If none shows up, it still reports the
                // last term.
                const string searchKoreaScript =
                    "(async function () {\n" +
                    "    var loggedView = document.querySelector('#logged-view, .logged-view, [data-testid*=logged], #menu, [class*=connection-status]');\n" +
                    "    if (!loggedView) return 'not-logged-in';\n" +
                    "    var input = document.querySelector('#search-input, input[type=search], input[placeholder*=Search], input[placeholder*=search], input[placeholder*=server], input[placeholder*=Server]');\n" +
                    "    if (!input) return 'missing-search';\n" +
                    "    var terms = ['Korea', 'South Korea', 'Seoul'];\n" +
                    "    function hasKoreanMarker() {\n" +
                    "        var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));\n" +
                    "        return nodes.some(function (node) {\n" +
                    "            var code = String(node.getAttribute('data-country-code') || '').toUpperCase();\n" +
                    "            var text = String(node.textContent || '').replace(/\\s+/g, ' ').trim();\n" +
                    "            return code === 'KR' || /(^|\\s)(south\\s+)?korea($|\\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\\s*#\\s*\\d+/i.test(text);\n" +
                    "        });\n" +
                    "    }\n" +
                    "    function search(term) {\n" +
                    "        input.focus();\n" +
                    "        var descriptor = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value');\n" +
                    "        if (descriptor && descriptor.set) descriptor.set.call(input, term);\n" +
                    "        else input.value = term;\n" +
                    "        input.dispatchEvent(new Event('input', { bubbles: true }));\n" +
                    "        input.dispatchEvent(new Event('change', { bubbles: true }));\n" +
                    "    }\n" +
                    "    for (var i = 0; i < terms.length; i++) {\n" +
                    "        search(terms[i]);\n" +
                    "        for (var poll = 0; poll < 4; poll++) {\n" +
                    "            await new Promise(function (resolve) { setTimeout(resolve, 150); });\n" +
                    "            if (hasKoreanMarker()) return 'searching|' + terms[i];\n" +
                    "        }\n" +
                    "    }\n" +
                    "    return 'searching|' + terms[terms.length - 1];\n" +
                    "})()";
                // Korea is detected in three ways: a data-country-code of "KR", a country or city
                // name in English or Korean, or a server label such as "KR #12". Text is collapsed
                // to single spaces before the regular expressions run.
                const string hasKoreanServerScript =
                    "(function () {\n" +
                    "    var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));\n" +
                    "    return nodes.some(function (node) {\n" +
                    "        var code = String(node.getAttribute('data-country-code') || '').toUpperCase();\n" +
                    "        var text = String(node.textContent || '').replace(/\\s+/g, ' ').trim();\n" +
                    "        return code === 'KR' || /(^|\\s)(south\\s+)?korea($|\\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\\s*#\\s*\\d+/i.test(text);\n" +
                    "    });\n" +
                    "})()";
                // Returns the current server name only while the success connection status element
                // is present; otherwise it returns an empty string.
                const string currentServerScript =
                    "(function () {\n" +
                    "    var status = document.querySelector('.connection-status.success');\n" +
                    "    if (!status) return '';\n" +
                    "    var name = status.querySelector('.current-server-name');\n" +
                    "    return name ? String(name.textContent || '').replace(/\\s+/g, ' ').trim() : '';\n" +
                    "})()";
                // The parse results above are checked, along with a "no-servers" result that must
                // fail to parse. "Korea #42" must normalize to "KR#42" and a name already in that
                // form must stay unchanged. "확인 중" must not count as a known server name. The
                // remaining checks only require marker substrings in the scripts, such as skipping
                // servers under maintenance, sorting candidates by load and consulting the
                // excluded-server map, plus the coordinator outcomes recorded before the reset.
                if (!serverSelectionParsed ||
                    serverSelection != "KR#2" ||
                    serverSelectionKnown != 2 ||
                    serverSelectionTotal != 4 ||
                    serverLoad != "35%" ||
                    ProtonVpnServerPreference.TryParseSelectionResult("no-servers", out serverSelection, out serverSelectionKnown, out serverSelectionTotal, out serverLoad) ||
                    ProtonVpnServerPreference.NormalizeServerDisplayName("Korea #42") != "KR#42" ||
                    ProtonVpnServerPreference.NormalizeServerDisplayName("KR#7") != "KR#7" ||
                    !ProtonVpnServerPreference.IsKnownServerDisplayName("KR#42") ||
                    ProtonVpnServerPreference.IsKnownServerDisplayName("확인 중") ||
                    !protonVpnExtensionUrl.Contains("jplgfhpmjnbigmhklmmbgecoobifkmpa") ||
                    !searchKoreaScript.Contains("Korea") ||
                    !searchKoreaScript.Contains("South Korea") ||
                    !searchKoreaScript.Contains("Seoul") ||
                    !hasKoreanServerScript.Contains("대한민국") ||
                    !currentServerScript.Contains("current-server-name") ||
                    !explicitServerScript.Contains(expectedExplicitServerBase64) ||
                    !explicitServerScript.Contains(".server:not(.in-maintenance)") ||
                    !explicitServerScript.Contains("candidateLoad") ||
                    !explicitServerScript.Contains("candidates.sort") ||
                    !explicitServerScript.Contains("excluded[key]") ||
                    !explicitServerScript.Contains("server-name[data-server-id]") ||
                    !firstAccountReserved ||
                    !duplicateAccountReservationRejected ||
                    !differentAccountReserved ||
                    !firstConfirmed ||
                    !staleConfirmationRejected ||
                    firstExcluded.Count != 1 ||
                    firstExcluded[0] != "KR#23" ||
                    secondExcluded.Count != 2 ||
                    !secondExcluded.Contains("KR#17") ||
                    !secondExcluded.Contains("KR#23"))
                {
                    Console.Error.WriteLine("Coordinated Proton VPN server selection failed.");
                    return 31;
                }

                // ShouldRequestReselection must answer true for 401 with 3 and equal timestamps.
                // It must answer false for 400 (the first value has to exceed 400), false for a
                // second value of 2 (it has to reach 3), and false when the fourth timestamp is
                // one minute after the third.
                DateTime latencyCheckedAt = new DateTime(2026, 7, 26, 1, 0, 0, DateTimeKind.Utc);
                if (!VpnLatencyPolicy.ShouldRequestReselection(
                        401,
                        3,
                        latencyCheckedAt,
                        latencyCheckedAt) ||
                    VpnLatencyPolicy.ShouldRequestReselection(
                        400,
                        3,
                        latencyCheckedAt,
                        latencyCheckedAt) ||
                    VpnLatencyPolicy.ShouldRequestReselection(
                        500,
                        2,
                        latencyCheckedAt,
                        latencyCheckedAt) ||
                    VpnLatencyPolicy.ShouldRequestReselection(
                        500,
                        3,
                        latencyCheckedAt,
                        latencyCheckedAt.AddMinutes(1)))
                {
                    Console.Error.WriteLine("VPN latency reselection policy failed.");
                    return 32;
                }

                const string protonVpnDownloadUrl = "https://protonvpn.com/ko/download-chrome-extension";
                // Parse must accept a JSON {"ip": ...} body or a bare IPv4 or IPv6 address and
                // return "" for anything else. ParseIpv4 must also unwrap an IPv4-mapped IPv6
                // address and reject pure IPv6. IsVpnAddress must be true only when the two
                // addresses differ. Latency parsing must return -1 for 0 and for non-numeric text,
                // so only a positive number counts. NordVPN server names must be extracted from
                // English and Korean status text as "Seoul #N", and a disconnected status must
                // yield "".
                if (PublicIpProbe.Parse("{\"ip\":\"203.0.113.10\"}") != "203.0.113.10" ||
                    PublicIpProbe.Parse("2001:db8::1") != "2001:db8::1" ||
                    PublicIpProbe.Parse("not-an-ip").Length != 0 ||
                    PublicIpProbe.ParseIpv4("{\"ip\":\"203.0.113.10\"}") != "203.0.113.10" ||
                    PublicIpProbe.ParseIpv4("::ffff:203.0.113.11") != "203.0.113.11" ||
                    PublicIpProbe.ParseIpv4("2001:db8::1").Length != 0 ||
                    !PublicIpProbe.IsVpnAddress("203.0.113.10", "203.0.113.11") ||
                    PublicIpProbe.IsVpnAddress("203.0.113.10", "203.0.113.10") ||
                    PublicIpProbe.ParseLatencyMilliseconds("87") != 87 ||
                    PublicIpProbe.ParseLatencyMilliseconds("0") != -1 ||
                    PublicIpProbe.ParseLatencyMilliseconds("invalid") != -1 ||
                    !connectionProbeParsed ||
                    parsedIp != "203.0.113.12" ||
                    parsedLatency != 87 ||
                    RelistEngine.ExtractNordVpnConnectedServer("Secured South Korea Seoul #127") != "Seoul #127" ||
                    RelistEngine.ExtractNordVpnConnectedServer("서울 #22 연결됨") != "Seoul #22" ||
                    RelistEngine.ExtractNordVpnConnectedServer("연결 안 됨").Length != 0 ||
                    PublicIpProbe.TryParseConnectionProbe("invalid", out parsedIp, out parsedLatency) ||
                    PublicIpProbe.EndpointCount < 3 ||
                    PublicIpProbe.BrowserProbeScript.IndexOf("api.ipify.org", StringComparison.OrdinalIgnoreCase) < 0 ||
                    PublicIpProbe.BrowserProbeScript.IndexOf("ipv4.icanhazip.com", StringComparison.OrdinalIgnoreCase) < 0 ||
                    PublicIpProbe.BrowserProbeScript.IndexOf("v4.ident.me", StringComparison.OrdinalIgnoreCase) < 0 ||
                    PublicIpProbe.BrowserConnectionProbeScript.IndexOf("performance.now", StringComparison.OrdinalIgnoreCase) < 0 ||
                    PublicIpProbe.BrowserConnectionProbeScript.IndexOf("api.ipify.org", StringComparison.OrdinalIgnoreCase) < 0 ||
                    PublicIpProbe.BrowserSameOriginLatencyProbeScript.IndexOf("favicon.ico", StringComparison.OrdinalIgnoreCase) < 0 ||
                    !AccountVpnSettingsStore.ParseEnabled("enabled") ||
                    !AccountVpnSettingsStore.ParseEnabled("TRUE") ||
                    AccountVpnSettingsStore.ParseEnabled("disabled") ||
                    AccountVpnSettingsStore.ParseEnabled("") ||
                    ChromeLauncher.GetExtensionLaunchArgument(false) != "--disable-extensions " ||
                    ChromeLauncher.GetExtensionLaunchArgument(true).Length != 0 ||
                    ChromeLauncher.GetStartupUrl("https://www.itemmania.com/", true) != "https://www.itemmania.com/" ||
                    ChromeLauncher.GetStartupUrl("https://www.itemmania.com/", false) != "https://www.itemmania.com/" ||
                    ChromeLauncher.GetAutomationTargetPriority("page", "https://www.itemmania.com/") != 300 ||
                    ChromeLauncher.GetAutomationTargetPriority("page", "about:blank") != 200 ||
                    ChromeLauncher.GetAutomationTargetPriority("page", "https://protonvpn.com/") != 100 ||
                    ChromeLauncher.GetAutomationTargetPriority("page", "chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html") >= 0 ||
                    ChromeLauncher.GetAutomationTargetPriority("browser_ui", "chrome://newtab/") >= 0 ||
                    protonVpnDownloadUrl.IndexOf("protonvpn.com", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    Console.Error.WriteLine("VPN public IP validation failed.");
                    return 28;
                }

                string loopbackDebugArgument = ChromeLauncher.GetRemoteDebuggingLaunchArgument(17771);
                if (loopbackDebugArgument != "--remote-debugging-address=127.0.0.1 --remote-debugging-port=17771" ||
                    loopbackDebugArgument.IndexOf("remote-allow-origins", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    !ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl("ws://127.0.0.1:17771/devtools/page/test") ||
                    !ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl("ws://localhost:17771/devtools/browser/test") ||
                    ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl("ws://192.168.0.10:17771/devtools/page/test") ||
                    ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl("wss://127.0.0.1:17771/devtools/page/test") ||
                    ChromeLauncher.IsSecureLocalDevToolsWebSocketUrl("ws://127.0.0.1:17771/not-devtools/test"))
                {
                    Console.Error.WriteLine("Secure local Chrome debugging policy failed.");
                    return 42;
                }

                // Six cases for the page count: (10, 0, 5)→5, (10, 1, 5)→5, (10, 45, 1)→5, (10,
                // -1, 5)→5, (0, 45, 1)→1 and (10, 1001, 1000)→100. They are consistent with the
                // larger of ⌈second/first⌉ and the third argument, capped at 100, with the third
                // argument used alone when the first is 0 or the second is unknown. For example,
                // ⌈45/10⌉ = 5 beats 1, while ⌈1001/10⌉ = 101 and 1000 are both cut to 100.
                if (RelistEngine.ResolveListingScanPageCount(10, 0, 5) != 5 ||
                    RelistEngine.ResolveListingScanPageCount(10, 1, 5) != 5 ||
                    RelistEngine.ResolveListingScanPageCount(10, 45, 1) != 5 ||
                    RelistEngine.ResolveListingScanPageCount(10, -1, 5) != 5 ||
                    RelistEngine.ResolveListingScanPageCount(0, 45, 1) != 1 ||
                    RelistEngine.ResolveListingScanPageCount(10, 1001, 1000) != 100)
                {
                    Console.Error.WriteLine("Listing pagination scan policy failed.");
                    return 73;
                }

                // Local-time reference used by the purchase-protection checks below and again in
                // the original-duration section. "enabled|180|480" stores the pause window as
                // minutes after midnight: 180 is 03:00 and 480 is 08:00.
                var scheduleReferenceTime = new DateTime(2026, 7, 29, 12, 0, 0);
                AutoPremiumPauseSchedule loadedSchedule;
                bool scheduleLoaded = AccountAutoPremiumSettingsStore.TryParsePauseSchedule(
                    "enabled|180|480",
                    out loadedSchedule);
                // 03:00 is inside 03:00–08:00 and 08:00 is not, so the end is exclusive. 1320 is
                // 22:00, so 22:00–08:00 wraps midnight: 23:00 and 07:59 must both be paused.
                bool insideOvernightPause = AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 3, 0, 0), true, 180, 480);
                bool afterOvernightPause = AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 8, 0, 0), true, 180, 480);
                bool insideWrappingCustomPause = AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 23, 0, 0), true, 1320, 480);
                bool atWrappingPauseEnd = AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 7, 59, 0), true, 1320, 480);
                DateTime overnightPauseEnd;
                // TryGetCurrentPauseEnd must return the end of the window that contains the given
                // time. At 04:00 the end is 08:00 the same day. At 23:00 in the wrapping window
                // the end is 08:00 the next day. At 04:00 on that following day, still inside the
                // window that began the evening before, the end is 08:00 of that same day.
                bool overnightHadPauseEnd = AutoPremiumPausePolicy.TryGetCurrentPauseEnd(
                    new DateTime(2026, 7, 29, 4, 0, 0),
                    true,
                    180,
                    480,
                    out overnightPauseEnd);
                DateTime wrappingPauseEnd;
                bool wrappingHadPauseEnd = AutoPremiumPausePolicy.TryGetCurrentPauseEnd(
                    new DateTime(2026, 7, 29, 23, 0, 0),
                    true,
                    1320,
                    480,
                    out wrappingPauseEnd);
                DateTime exactWrappingStartPauseEnd;
                bool exactWrappingStartHadPauseEnd = AutoPremiumPausePolicy.TryGetCurrentPauseEnd(
                    new DateTime(2026, 7, 30, 4, 0, 0),
                    true,
                    1320,
                    480,
                    out exactWrappingStartPauseEnd);
                DateTime ignoredPauseEnd;
                // The guard only requires the document to have finished loading, the path to be
                // the sell registration page and a table to be present. The checks below verify
                // only its substrings.
                const string autoPremiumRegistrationGuardScript =
                    "document.readyState !== 'loading' && location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 && !!document.querySelector('table')";
                // Hours normalize into the range 1..24, so 0 becomes 1 and 99 becomes 24. The
                // purchase protection window is strictly shorter than the hour count: with 1 hour,
                // +59 minutes is protected and +60 is not; with 3 hours, +179 is and +180 is not.
                // A stored tick value of 0 never protects. A plain relist success message must not
                // count as a premium success, and only the premium registration text does.
                if (!AccountAutoPremiumSettingsStore.ParseEnabled("enabled") ||
                    !AccountAutoPremiumSettingsStore.ParseEnabled("TRUE") ||
                    AccountAutoPremiumSettingsStore.ParseEnabled("disabled") ||
                    AccountAutoPremiumSettingsStore.ParseEnabled("") ||
                    AccountAutoPremiumSettingsStore.NormalizeHours(0) != 1 ||
                    AccountAutoPremiumSettingsStore.NormalizeHours(6) != 6 ||
                    AccountAutoPremiumSettingsStore.NormalizeHours(12) != 12 ||
                    AccountAutoPremiumSettingsStore.NormalizeHours(99) != 24 ||
                    !RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(59), 1) ||
                    RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(60), 1) ||
                    !RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(179), 3) ||
                    RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(180), 3) ||
                    RelistEngine.IsAutoPremiumPurchaseProtected(0L, scheduleReferenceTime, 1) ||
                    RelistEngine.IsAutoPremiumSuccessMessage("재등록이 완료되었습니다.") ||
                    !RelistEngine.IsAutoPremiumSuccessMessage("프리미엄 등록이 완료되었습니다.") ||
                    !autoPremiumRegistrationGuardScript.Contains("document.readyState !== 'loading'") ||
                    !autoPremiumRegistrationGuardScript.Contains("sell_regist.html") ||
                    !scheduleLoaded ||
                    !loadedSchedule.Enabled ||
                    loadedSchedule.StartMinute != 180 ||
                    loadedSchedule.EndMinute != 480 ||
                    !insideOvernightPause ||
                    afterOvernightPause ||
                    !insideWrappingCustomPause ||
                    !atWrappingPauseEnd ||
                    !overnightHadPauseEnd ||
                    overnightPauseEnd != new DateTime(2026, 7, 29, 8, 0, 0) ||
                    !wrappingHadPauseEnd ||
                    wrappingPauseEnd != new DateTime(2026, 7, 30, 8, 0, 0) ||
                    !exactWrappingStartHadPauseEnd ||
                    exactWrappingStartPauseEnd != new DateTime(2026, 7, 30, 8, 0, 0) ||
                    AutoPremiumPausePolicy.TryGetCurrentPauseEnd(new DateTime(2026, 7, 29, 12, 0, 0), true, 1320, 480, out ignoredPauseEnd) ||
                    AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 12, 0, 0), true, 1320, 480) ||
                    AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 3, 0, 0), true, 180, 180) ||
                    AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 3, 0, 0), false, 180, 480) ||
                    AutoPremiumPausePolicy.FormatRange(180, 480) != "03:00~08:00")
                {
                    Console.Error.WriteLine("Automatic premium duration policy failed.");
                    return 36;
                }

                // Purchase hours recorded per item take precedence over the configured default:
                // the 1-hour item ignores the default of 6, and the 6-hour item ignores the
                // default of 1. An item with no record falls back to the default.
                var originalPurchaseHours = new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    ["one-hour-item"] = 1,
                    ["six-hour-item"] = 6
                };
                int oneHourOriginalWindow = RelistEngine.ResolveAutoPremiumPurchaseHours(originalPurchaseHours, "one-hour-item", 6);
                int sixHourOriginalWindow = RelistEngine.ResolveAutoPremiumPurchaseHours(originalPurchaseHours, "six-hour-item", 1);
                // With those resolved windows, the 1-hour item is unprotected at +61 minutes, and
                // the 6-hour item is protected at +359 and unprotected at +360.
                if (oneHourOriginalWindow != 1 ||
                    sixHourOriginalWindow != 6 ||
                    RelistEngine.ResolveAutoPremiumPurchaseHours(originalPurchaseHours, "missing-item", 6) != 6 ||
                    RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(61), oneHourOriginalWindow) ||
                    !RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(359), sixHourOriginalWindow) ||
                    RelistEngine.IsAutoPremiumPurchaseProtected(scheduleReferenceTime.Ticks, scheduleReferenceTime.AddMinutes(360), sixHourOriginalWindow))
                {
                    Console.Error.WriteLine("Automatic premium original purchase duration policy failed.");
                    return 74;
                }

                DateTime remainingReferenceTime = new DateTime(2026, 8, 1, 12, 0, 0);
                // Remaining time is shown in whole minutes: 5 h 59 m 30 s shows "5시간 59분",
                // dropping the seconds, while 59 seconds still shows "1분". A day or more adds a
                // "일" part. A time already past shows "확인 중", a zero count with a future time
                // shows "미사용", and a zero tick value with a count of 2 shows "사용 중 2개".
                if (MainForm.FormatPremiumRemainingForDisplay(remainingReferenceTime.AddHours(5).AddMinutes(59).AddSeconds(30).Ticks, 1, remainingReferenceTime) != "5시간 59분" ||
                    MainForm.FormatPremiumRemainingForDisplay(remainingReferenceTime.AddSeconds(59).Ticks, 1, remainingReferenceTime) != "1분" ||
                    MainForm.FormatPremiumRemainingForDisplay(remainingReferenceTime.AddDays(1).AddHours(2).AddMinutes(3).Ticks, 1, remainingReferenceTime) != "1일 2시간 3분" ||
                    MainForm.FormatPremiumRemainingForDisplay(remainingReferenceTime.AddSeconds(-1).Ticks, 1, remainingReferenceTime) != "확인 중" ||
                    MainForm.FormatPremiumRemainingForDisplay(remainingReferenceTime.AddHours(1).Ticks, 0, remainingReferenceTime) != "미사용" ||
                    MainForm.FormatPremiumRemainingForDisplay(0L, 2, remainingReferenceTime) != "사용 중 2개")
                {
                    Console.Error.WriteLine("Premium remaining minute display failed.");
                    return 75;
                }

                // Entering the idle state requires the first three flags true, the last two false
                // and at least 3 seconds elapsed. 2999 ms must be refused, and flipping any single
                // flag refuses even after 30 s. Reactivation has a fixed 5-second timeout.
                if (!BrowserIdleResourcePolicy.ShouldEnter(true, true, true, false, false, TimeSpan.FromSeconds(3)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(true, true, true, false, false, TimeSpan.FromMilliseconds(2999)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(false, true, true, false, false, TimeSpan.FromSeconds(30)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(true, false, true, false, false, TimeSpan.FromSeconds(30)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(true, true, false, false, false, TimeSpan.FromSeconds(30)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(true, true, true, true, false, TimeSpan.FromSeconds(30)) ||
                    BrowserIdleResourcePolicy.ShouldEnter(true, true, true, false, true, TimeSpan.FromSeconds(30)) ||
                    BrowserIdleResourcePolicy.ReactivationTimeout != TimeSpan.FromSeconds(5))
                {
                    Console.Error.WriteLine("Browser idle resource policy failed.");
                    return 76;
                }

                AutoPremiumPauseSchedule inspectionPauseSchedule;
                // The inspection pause uses the same "enabled|start|end" format and the same pause
                // calculation as automatic premium, so 04:00 is inside 03:00–08:00. The rotation
                // slot clamps to 0..2, one value per inquiry profile built further down.
                if (!PremiumInspectionPauseSettingsStore.TryParse(
                        "enabled|180|480",
                        out inspectionPauseSchedule) ||
                    !inspectionPauseSchedule.Enabled ||
                    inspectionPauseSchedule.StartMinute != 180 ||
                    inspectionPauseSchedule.EndMinute != 480 ||
                    !AutoPremiumPausePolicy.IsPaused(new DateTime(2026, 7, 29, 4, 0, 0), inspectionPauseSchedule.Enabled, inspectionPauseSchedule.StartMinute, inspectionPauseSchedule.EndMinute) ||
                    PremiumInquiryProfileRotationStore.NormalizeSlot(-1) != 0 ||
                    PremiumInquiryProfileRotationStore.NormalizeSlot(99) != 2)
                {
                    Console.Error.WriteLine("Premium inspection pause policy failed.");
                    return 38;
                }

                PremiumInquiryIntervalRange intervalRange;
                PremiumInquiryIntervalRange wrappedIntervalRange;
                // Interval settings use "min|max" in minutes. A reversed pair such as "30|10" must
                // be stored in order, as 10..30, instead of being rejected.
                if (!PremiumInquiryIntervalSettingsStore.TryParse("12|25", out intervalRange) ||
                    intervalRange.MinimumMinutes != 12 ||
                    intervalRange.MaximumMinutes != 25 ||
                    !PremiumInquiryIntervalSettingsStore.TryParse("30|10", out wrappedIntervalRange) ||
                    wrappedIntervalRange.MinimumMinutes != 10 ||
                    wrappedIntervalRange.MaximumMinutes != 30)
                {
                    Console.Error.WriteLine("Premium inquiry interval policy failed.");
                    return 47;
                }

                DateTime adaptiveStartedAt = new DateTime(2026, 7, 25, 13, 30, 0);
                // Expectations for the adaptive round scheduler. A round starting at 13:30 with 9
                // done toward a target of 60 must schedule the next round between 13:32:17 and
                // 13:32:20. With only 1 done it must be 13:58:45. A round starting at 13:59 must
                // give 13:59, and a round starting at 13:00 with 150 done against 30 must give
                // 13:00 itself, so neither result may lie before its start time.
                DateTime adaptiveNext = RelistEngine.CalculateAdaptiveNextRoundTime(adaptiveStartedAt, 9, 60);
                DateTime adaptiveWait = RelistEngine.CalculateAdaptiveNextRoundTime(adaptiveStartedAt, 1, 60);
                DateTime adaptiveLongRound = RelistEngine.CalculateAdaptiveNextRoundTime(new DateTime(2026, 7, 25, 13, 59, 0), 9, 60);
                DateTime adaptiveMinimum = RelistEngine.CalculateAdaptiveNextRoundTime(new DateTime(2026, 7, 25, 13, 0, 0), 150, 30);
                if (adaptiveNext < new DateTime(2026, 7, 25, 13, 32, 17)
                    || adaptiveNext > new DateTime(2026, 7, 25, 13, 32, 20)
                    || adaptiveWait != new DateTime(2026, 7, 25, 13, 58, 45)
                    || adaptiveLongRound != new DateTime(2026, 7, 25, 13, 59, 0)
                    || adaptiveMinimum != new DateTime(2026, 7, 25, 13, 0, 0))
                {
                    Console.Error.WriteLine("Round scheduler failed.");
                    return 1;
                }

                // Per-server hourly estimates must give 60 for 2700, 80 for 0 and a cap of 150 for
                // 9000. With an explicit fifth argument of 60 the 9000 case must give 60. The
                // result must be -1 when the fourth flag is false or the second argument is 0,
                // meaning no estimate.
                if (RelistEngine.CalculateExpectedPerServerPerHour(2700, 45, 45, true) != 60
                    || RelistEngine.CalculateExpectedPerServerPerHour(0, 45, 45, true) != 80
                    || RelistEngine.CalculateExpectedPerServerPerHour(9000, 45, 45, true) != 150
                    || RelistEngine.CalculateExpectedPerServerPerHour(9000, 45, 45, true, 60) != 60
                    || RelistEngine.CalculateExpectedPerServerPerHour(0, 45, 45, false) != -1
                    || RelistEngine.CalculateExpectedPerServerPerHour(2700, 0, 45, true) != -1)
                {
                    Console.Error.WriteLine("Per-server hourly estimate failed.");
                    return 27;
                }

                int serverAutomaticRemaining;
                int serverGlobalRemaining;
                // The site reports how many listings this ID can still register, for example "해당
                // ID로 13개". The parse must read 13 whether or not there is a space before "로", and
                // must accept 0 as a valid depleted value.
                bool serverAutomaticParsed = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    0,
                    "2시까지 해당 ID로 13개 등록할 수 있습니다.",
                    out serverAutomaticRemaining,
                    out serverGlobalRemaining);
                int accountAutomaticRemaining;
                int accountGlobalRemaining;
                bool accountAutomaticParsed = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    1,
                    "2시까지 해당 ID 로 7개 등록할 수 있습니다.",
                    out accountAutomaticRemaining,
                    out accountGlobalRemaining);
                int depletedAutomaticRemaining;
                int depletedGlobalRemaining;
                bool accountDepleted = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    2,
                    "해당 ID로 0개",
                    out depletedAutomaticRemaining,
                    out depletedGlobalRemaining);
                int ninetyNineAutomaticRemaining;
                int ninetyNineGlobalRemaining;
                // With a configured maximum of 10, a site figure of 149 is reported unchanged as
                // the automatic remaining count, but the global remaining count is limited to 10.
                // Text without any count must fail to parse instead of defaulting.
                bool serverNinetyNineParsed = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    0,
                    10,
                    "해당 ID로 149개",
                    out ninetyNineAutomaticRemaining,
                    out ninetyNineGlobalRemaining);
                bool serverOneParsed = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    0,
                    10,
                    "해당 ID로 140개",
                    out int serverOneAutomaticRemaining,
                    out int serverOneGlobalRemaining);
                bool accountTwoIndependent = RelistEngine.TryCalculateAutomaticRemainingAttempts(
                    1,
                    "남은 횟수를 확인할 수 없습니다.",
                    out int accountTwoAutomaticRemaining,
                    out int accountTwoGlobalRemaining);
                // Per-server targets are normalized against a default of 10. The blank key is
                // dropped, 999 is clamped to 150 and "서버B", whose value equals the default,
                // disappears, so only "서버A" and "서버C" remain.
                Dictionary<string, int> boundedServerTargets = AccountHourlyTargetStore.NormalizeServerTargets(
                    new Dictionary<string, int>(StringComparer.Ordinal)
                    {
                        ["서버A"] = 25,
                        ["서버B"] = 10,
                        ["서버C"] = 999,
                        [" "] = 30
                    },
                    10);
                // Completed attempts assume a daily allowance of 150 unless a maximum is given: 7
                // remaining means 143 done, or 3 done with a maximum of 10. Results clamp at 0, so
                // 152 remaining gives 0. From a baseline, 150 to 50 gives 100, and a rising count
                // such as 100 to 120 gives 0. Local remaining is 100 minus 1 = 99, or 0 when the
                // flag marks the limit as reached.
                if (!serverAutomaticParsed
                    || serverAutomaticRemaining != 13
                    || serverGlobalRemaining != 13
                    || !accountAutomaticParsed
                    || accountAutomaticRemaining != 7
                    || accountGlobalRemaining != 7
                    || !accountDepleted
                    || depletedAutomaticRemaining != 0
                    || depletedGlobalRemaining != 0
                    || !serverNinetyNineParsed
                    || ninetyNineAutomaticRemaining != 149
                    || ninetyNineGlobalRemaining != 10
                    || !serverOneParsed
                    || serverOneGlobalRemaining != 10
                    || accountTwoIndependent
                    || RelistEngine.CalculateCompletedAttemptsFromRemaining(7) != 143
                    || RelistEngine.CalculateCompletedAttemptsFromRemaining(7, 10) != 3
                    || RelistEngine.CalculateCompletedAttemptsFromSiteRemaining(7, 10) != 3
                    || RelistEngine.CalculateCompletedAttemptsFromSiteRemaining(10, 10) != 0
                    || RelistEngine.CalculateCompletedAttemptsFromBaseline(150, 50, 100) != 100
                    || RelistEngine.CalculateCompletedAttemptsFromBaseline(150, 149, 100) != 1
                    || RelistEngine.CalculateCompletedAttemptsFromBaseline(100, 120, 100) != 0
                    || RelistEngine.CalculateCompletedAttemptsFromSignals(2, 10, 15, 12) != 5
                    || RelistEngine.CalculateCompletedAttemptsFromSignals(1, 149, 100, 150) != 1
                    || RelistEngine.CalculateCompletedAttemptsFromSignals(100, 50, 100, 150) != 100
                    || RelistEngine.CalculateCompletedAttemptsFromSignals(0, 10, 15, -1) != 5
                    || RelistEngine.CalculateCompletedAttemptsFromRemaining(0) != 150
                    || RelistEngine.CalculateCompletedAttemptsFromRemaining(152) != 0
                    || RelistEngine.CalculateLocalRemainingAttempts(1, 100, false) != 99
                    || RelistEngine.CalculateLocalRemainingAttempts(1, 100, true) != 0
                    || AccountHourlyTargetStore.GetTarget(-1) != 10
                    || AccountHourlyTargetStore.NormalizeTarget(0) != 1
                    || AccountHourlyTargetStore.NormalizeTarget(75) != 75
                    || AccountHourlyTargetStore.NormalizeTarget(999) != 150
                    || AccountListingsPerServerStore.NormalizeCount(0) != 1
                    || AccountListingsPerServerStore.NormalizeCount(2) != 1
                    || AccountListingsPerServerStore.NormalizeCount(99) != 1
                    || AccountListingsPerServerStore.ToggleCount(1) != 1
                    || AccountListingsPerServerStore.ToggleCount(2) != 1
                    || boundedServerTargets.Count != 2
                    || boundedServerTargets["서버A"] != 25
                    || boundedServerTargets["서버C"] != 150)
                {
                    Console.Error.WriteLine("Per-account site remaining count failed.");
                    return 24;
                }

                // The representative listing must be the lowest of the 16-digit ids, whatever
                // their input order, and an empty list must yield "".
                if (RelistEngine.SelectPreferredListingId(new[]
                    {
                        "2026072600000003",
                        "2026072600000001",
                        "2026072600000002"
                    }) != "2026072600000001" ||
                    RelistEngine.SelectPreferredListingId(new string[0]).Length != 0)
                {
                    Console.Error.WriteLine("Single-listing representative selection failed.");
                    return 29;
                }

                int siteRemainingFromDepletedMessage;
                int siteRemainingFromMessage;
                // Limit detection must recognize exhausted-count wording, including an explicit
                // "0회". It must not treat a screen response timeout or a network error as a limit.
                // A "cannot register on this server yet" message must count as temporary
                // unavailability, and a limit message must not. Remaining extraction must take the
                // per-ID figure (49), not the per-IP one (169), and must fail on text with no
                // count.
                if (!RelistEngine.IsRegistrationLimitExceededMessage("재등록 가능 횟수를 초과하였습니다.") ||
                    !RelistEngine.IsRegistrationLimitExceededMessage("오늘의 상품 등록 한도에 도달했습니다.") ||
                    !RelistEngine.IsRegistrationLimitExceededMessage("등록 가능 횟수를 모두 사용했습니다.") ||
                    !RelistEngine.IsRegistrationLimitExceededMessage("등록 가능 횟수 0회") ||
                    RelistEngine.IsRegistrationLimitExceededMessage("판매등록 화면 응답 시간이 초과되었습니다.") ||
                    RelistEngine.IsRegistrationLimitExceededMessage("등록 중 네트워크 오류가 발생했습니다.") ||
                    !RelistEngine.IsTemporaryServerRegistrationUnavailableMessage("해당 서버에 아직 등록할 수 없습니다.") ||
                    RelistEngine.IsTemporaryServerRegistrationUnavailableMessage("등록 횟수 한도에 도달했습니다.") ||
                    !RelistEngine.TryCalculateAutomaticRemainingAttempts(0, "해당 ID로 0개", out int depletedServerAutomaticRemaining, out siteRemainingFromDepletedMessage) ||
                    siteRemainingFromDepletedMessage != 0 ||
                    !RelistEngine.TryExtractSiteRemainingAttempts("해당 ID로 49개 / IP에서 169개", out siteRemainingFromMessage) ||
                    siteRemainingFromMessage != 49 ||
                    RelistEngine.TryExtractSiteRemainingAttempts("잔여 안내 없음", out int ignoredRemaining))
                {
                    Console.Error.WriteLine("Registration limit detection failed.");
                    return 26;
                }

                // Three items with baseline counts 150, 1 and 4, where "hidden" is excluded. The
                // expected 149, or 9 with a maximum of 10, is consistent with the largest
                // allowance minus count among non-hidden items: 150 − 1 = 149 and 10 − 1 = 9 from
                // the "released" item. Once "released" is also hidden, only the full item (150 of
                // 150) is left, giving 0.
                var baselineRemaining = new Dictionary<string, string>(StringComparer.Ordinal);
                baselineRemaining["complete"] = "서버1";
                baselineRemaining["released"] = "서버2";
                baselineRemaining["hidden"] = "서버3";
                var baselineCounts = new Dictionary<string, int>(StringComparer.Ordinal);
                baselineCounts["complete"] = 150;
                baselineCounts["released"] = 1;
                baselineCounts["hidden"] = 4;
                var hiddenServers = new List<string>(new[] { "hidden" });
                int calculatedRemaining = RelistEngine.CalculateMaximumRemainingAttempts(
                    baselineRemaining,
                    baselineCounts,
                    hiddenServers,
                    new List<string>());
                int configuredMaximumRemaining = RelistEngine.CalculateMaximumRemainingAttempts(
                    baselineRemaining,
                    baselineCounts,
                    hiddenServers,
                    new List<string>(),
                    10);
                hiddenServers.Add("released");
                int capped = RelistEngine.CalculateMaximumRemainingAttempts(baselineRemaining, baselineCounts, hiddenServers, new List<string>());
                if (calculatedRemaining != 149
                    || configuredMaximumRemaining != 9
                    || capped != 0)
                {
                    Console.Error.WriteLine("Per-item remaining count failed.");
                    return 7;
                }

                // Five default accounts must not share a debug port, Chrome profile folder, state
                // file or credential slot; folder and file names are compared case-insensitively.
                // The first port is 17771. The third account uses credential slot 2, while the
                // fourth uses 1003 and does not get port 17774, so accounts past the third follow
                // a different numbering.
                var profiles = AccountConfig.CreateDefaults(5);
                if (profiles.Length != 5
                    || profiles.Select(profile => profile.DebugPort).Distinct().Count() != 5
                    || profiles.Select(profile => profile.ChromeProfileFolder).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5
                    || profiles.Select(profile => profile.StateFileName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 5
                    || profiles.Select(profile => profile.CredentialIndex).Distinct().Count() != 5
                    || profiles[0].DebugPort != 17771
                    || profiles[2].CredentialIndex != 2
                    || profiles[3].CredentialIndex != 1003
                    || profiles[3].DebugPort == 17774
                    || RegularAccountIndexPolicy.NormalizeAdministratorCount(1) != 1
                    || RegularAccountIndexPolicy.NormalizeAdministratorCount(8) != 8)
                {
                    Console.Error.WriteLine("Account isolation failed.");
                    return 5;
                }

                // Storage file names for the fourth regular account, index 3, must carry the
                // "regular-account-4" suffix and not the plain "account-4" one, so they cannot
                // collide with names used by other account kinds.
                string[] registeredAccountFourStorageNames = RegularAccountDataStore.GetRegularSettingFileNamesForSelfTest(3);
                if (!registeredAccountFourStorageNames.Contains("other-listing-review-enabled-regular-account-4.txt", StringComparer.OrdinalIgnoreCase) ||
                    registeredAccountFourStorageNames.Contains("other-listing-review-enabled-account-4.txt", StringComparer.OrdinalIgnoreCase) ||
                    !registeredAccountFourStorageNames.Contains("premium-other-listings-regular-account-4.json", StringComparer.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("Dynamic regular-account storage isolation failed.");
                    return 80;
                }

                // Three inquiry-only profiles must share the index 10000 and have the
                // InquiryOnlyProfile flag set. Their credential slots must be 3 to 5. None of
                // their ports, credential slots or profile folders may equal any of the five
                // regular profiles built above, so the two groups can run side by side.
                AccountConfig[] premiumInquiryProfiles = Enumerable.Range(
                    0,
                    3)
                    .Select(AccountConfig.CreatePremiumInquiryProfile)
                    .ToArray();
                if (premiumInquiryProfiles.Length != 3
                    || premiumInquiryProfiles.Any(profile => profile.Index != 10000 || !profile.InquiryOnlyProfile)
                    || premiumInquiryProfiles.Select(profile => profile.CredentialIndex).Distinct().Count() != 3
                    || premiumInquiryProfiles.Select(profile => profile.DebugPort).Distinct().Count() != 3
                    || premiumInquiryProfiles.Select(profile => profile.ChromeProfileFolder).Distinct(StringComparer.OrdinalIgnoreCase).Count() != 3
                    || premiumInquiryProfiles[0].CredentialIndex != 3
                    || premiumInquiryProfiles[2].CredentialIndex != 5
                    || premiumInquiryProfiles.Any(profile => profiles.Any(regular =>
                        profile.DebugPort == regular.DebugPort ||
                        profile.CredentialIndex == regular.CredentialIndex ||
                        string.Equals(profile.ChromeProfileFolder, regular.ChromeProfileFolder, StringComparison.OrdinalIgnoreCase))))
                {
                    Console.Error.WriteLine("Premium inquiry profile rotation isolation failed.");
                    return 39;
                }

                // Product numbers are pulled from "물품번호 : ..." lines, with duplicates removed. For
                // each number the latest submission time across receipts must win: the first item
                // appears at 10:00 and 11:00 and keeps 11:00.
                List<string> productNumbers = CustomerInquiryReceiptStore.ExtractProductNumbers(
                    "물품번호 : 2026072900000001\r\n물품번호 : 2026072900000001\r\n물품번호 : 2026072900000002");
                Dictionary<string, string> latestSubmittedAt = CustomerInquiryReceiptStore.BuildLatestSubmittedAtByProductNumber(new[]
                    {
                        new CustomerInquiryReceipt
                        {
                            SubmittedAt = "2026-07-29 10:00:00",
                            ProductNumbers = new List<string> { "2026072900000001", "2026072900000002" }
                        },
                        new CustomerInquiryReceipt
                        {
                            SubmittedAt = "2026-07-29 11:00:00",
                            ProductNumbers = new List<string> { "2026072900000001" }
                        }
                    });
                if (productNumbers.Count != 2 ||
                    !productNumbers.Contains("2026072900000001") ||
                    !productNumbers.Contains("2026072900000002") ||
                    latestSubmittedAt.Count != 2 ||
                    latestSubmittedAt["2026072900000001"] != "2026-07-29 11:00:00" ||
                    latestSubmittedAt["2026072900000002"] != "2026-07-29 10:00:00")
                {
                    Console.Error.WriteLine("Customer inquiry product-number deduplication failed.");
                    return 40;
                }

                // The credential store checks its own encrypt and decrypt round trip, and only its
                // boolean result is used here.
                if (!AccountCredentialStore.TestRoundTrip())
                {
                    Console.Error.WriteLine("Credential encryption failed.");
                    return 14;
                }

                // Restart must relaunch the current executable with the single argument
                // "--restart-wait", without the shell and without a window.
                ProcessStartInfo restartStartInfo = Program.CreateRestartWaitStartInfo();
                if (!string.Equals(restartStartInfo.FileName,
                        Application.ExecutablePath,
                        StringComparison.OrdinalIgnoreCase) ||
                    restartStartInfo.Arguments != "--restart-wait" ||
                    restartStartInfo.UseShellExecute ||
                    !restartStartInfo.CreateNoWindow)
                {
                    Console.Error.WriteLine("Logout relogin restart configuration failed.");
                    return 42;
                }

                // A unique name in the session-local namespace keeps this event from clashing with
                // the running application's event or with another self-test run.
                string exitEventName = @"Local\ItemManiaAutoRelist.ExitTest." + Guid.NewGuid().ToString("N");
                bool createdNewEvent;
                using (var exitEvent = new EventWaitHandle(
                    false,
                    EventResetMode.AutoReset,
                    exitEventName,
                    out createdNewEvent))
                using (var exitEventObserved = new ManualResetEventSlim(false))
                {
                    // A thread-pool wait listens for the event once, with a 2-second timeout. The
                    // event is then opened by name and signalled, the same way a second instance
                    // would signal this one. The section passes only if this call created the
                    // event and the callback ran within 2 seconds.
                    RegisteredWaitHandle registeredWait = ThreadPool.RegisterWaitForSingleObject(
                        exitEvent,
                        delegate { exitEventObserved.Set(); },
                        null,
                        2000,
                        true);
                    try
                    {
                        using (EventWaitHandle signal = EventWaitHandle.OpenExisting(exitEventName))
                        {
                            signal.Set();
                        }
                        if (!createdNewEvent || !exitEventObserved.Wait(2000))
                        {
                            Console.Error.WriteLine("Duplicate-instance exit signal failed.");
                            return 15;
                        }
                    }
                    finally
                    {
                        // Unregistering in finally releases the thread-pool wait even on the
                        // failure return above. This happens before the using blocks dispose the
                        // handles it refers to.
                        registeredWait.Unregister(null);
                    }
                }
                // State filled with one value in most collections. It is first checked as stored,
                // then serialized and restored much further down, so every field set here is part
                // of the later round-trip check.
                var state = new MacroState();
                state.HourKey = "2026072512";
                state.HourlyTargetPerServer = 75;
                state.ServerHourlyTargets["타하바타(천족)"] = 120;
                state.NextRoundTicks = new DateTime(2026, 7, 25, 12, 33, 0).Ticks;
                state.EstimatedRoundSeconds = 72.5;
                state.ItemCounts["123"] = 10;
                state.SiteInitialRemainingAttempts["123"] = 150;
                state.ServerCounts["타하바타(천족)"] = 10;
                state.RoundItems["2026072512-00"] = new List<string> { "123" };
                state.KnownItemServers["123"] = "타하바타(천족)";
                state.KnownItemGames["123"] = "아이온2";
                state.KnownItemPremiumUsage["123"] = true;
                state.AutoPremiumPurchaseTicks["123"] = new DateTime(2026, 7, 25, 13, 15, 0).Ticks;
                state.AutoPremiumPurchaseHours["123"] = 1;
                state.MissingScans["123"] = 2;
                state.ReportedMissing.Add("123");
                state.MissingDetectedCounts["123"] = 9;
                state.HiddenDetectedAt["123"] = "07-25 13:10:00";
                state.CurrentlyHidden.Add("123");
                state.LimitReachedItems.Add("789");
                state.UnhiddenRelistSuccessCounts["456"] = 1;
                state.LastUnhideHour = "2026072513";
                // Listing template for the test server. It is normalized before use and is also
                // the source of later clones for the recovery, title, character-name and content
                // checks.
                ListingTemplate adaptiveTemplate = new ListingTemplate
                {
                    SourceItemId = "123",
                    CapturedDate = "20260725",
                    GameCode = "5799",
                    GameText = "아이온2",
                    ServerCode = "23874",
                    ServerText = "타하바타(천족)",
                    UserGoods = "etc",
                    GoodsType = "division",
                    QuantityMin = "3",
                    QuantityMax = "999999",
                    DivisionUnit = "1",
                    DivisionPrice = "1000",
                    CharacterName = "테스트",
                    UserTitle = "테스트 상품",
                    UserText = "<p>테스트</p>"
                };
                // Normalize runs before the template is stored and before IsUsable is checked, so
                // the usability check sees normalized fields.
                adaptiveTemplate.Normalize();
                state.ListingTemplates["타하바타(천족)"] = adaptiveTemplate;
                state.RecoveryLastAttemptTicks["123"] = new DateTime(2026, 7, 25, 13, 20, 0).Ticks;
                if (state.ItemCounts["123"] != 10
                    || state.ServerCounts["타하바타(천족)"] != 10
                    || state.KnownItemGames["123"] != "아이온2"
                    || !state.KnownItemPremiumUsage["123"]
                    || state.AutoPremiumPurchaseTicks["123"] <= 0
                    || state.AutoPremiumPurchaseHours["123"] != 1
                    || state.MissingDetectedCounts["123"] != 9
                    || !state.CurrentlyHidden.Contains("123")
                    || !adaptiveTemplate.IsUsable())
                {
                    Console.Error.WriteLine("Counter state failed.");
                    return 2;
                }

                ListingTemplate accountTwoTemplate = adaptiveTemplate.Clone();
                accountTwoTemplate.UserTitle = "계정 2 자체 상품";
                // The recovery template comes from a per-server selector. When one is given, its
                // template is used as is, so the account's own title survives. When the selector
                // is null the result is null, with no shared fallback.
                ListingTemplate selectedServerTemplate = RelistEngine.SelectAccountLocalRecoveryTemplate(
                    server => accountTwoTemplate.Clone(),
                    "타하바타(천족)");
                ListingTemplate missingAccountServerTemplate = RelistEngine.SelectAccountLocalRecoveryTemplate(
                    null,
                    "타하바타(천족)");
                if (selectedServerTemplate == null ||
                    selectedServerTemplate.UserTitle != "계정 2 자체 상품" ||
                    missingAccountServerTemplate != null)
                {
                    Console.Error.WriteLine("Account-local recovery template failed.");
                    return 8;
                }

                var emptyAccountState = new MacroState();
                int catalogAdded;
                int duplicateCatalogAdded;
                // On an empty account, synchronizing two servers must add one target per server,
                // with no duplicates. Each new target must also be marked as reported missing, so
                // the two new targets account for both ReportedMissing entries.
                if (!RelistEngine.SynchronizeRegistrationTargets(
                        emptyAccountState,
                        new List<string> { "서버A(천족)", "서버B(마족)" },
                        new DateTime(2026, 7, 25, 15, 0, 0),
                        out catalogAdded,
                        out duplicateCatalogAdded) ||
                    catalogAdded != 2 ||
                    duplicateCatalogAdded != 0 ||
                    emptyAccountState.KnownItemServers.Count != 2 ||
                    emptyAccountState.ReportedMissing.Count != 2)
                {
                    Console.Error.WriteLine("Empty-account catalog bootstrap failed.");
                    return 11;
                }

                // With a real listing already known on server A, the first sync must add only
                // server B's target, leaving a single ReportedMissing entry. A second sync a
                // minute later must return false because there is nothing left to add.
                var partialAccountState = new MacroState();
                partialAccountState.KnownItemServers["real-item-a"] = "서버A(천족)";
                bool realCatalogAdded = RelistEngine.SynchronizeRegistrationTargets(
                    partialAccountState,
                    new List<string> { "서버A(천족)", "서버B(마족)" },
                    new DateTime(2026, 7, 25, 15, 0, 0),
                    out catalogAdded,
                    out duplicateCatalogAdded);
                bool duplicateCatalogSkipped = RelistEngine.SynchronizeRegistrationTargets(
                    partialAccountState,
                    new List<string> { "서버A(천족)", "서버B(마족)" },
                    new DateTime(2026, 7, 25, 15, 1, 0),
                    out catalogAdded,
                    out duplicateCatalogAdded);
                if (!realCatalogAdded ||
                    duplicateCatalogSkipped ||
                    partialAccountState.KnownItemServers.Count != 2 ||
                    partialAccountState.ReportedMissing.Count != 1)
                {
                    Console.Error.WriteLine("Partial-account duplicate prevention failed.");
                    return 12;
                }

                var twoListingsPerServerState = new MacroState();
                // Even when 2 listings per server are requested, the first sync must end with one
                // target per server and later calls must add nothing. This matches the per-server
                // count normalizing to 1, as checked earlier.
                bool firstListingForServer = RelistEngine.SynchronizeRegistrationTargets(
                    twoListingsPerServerState,
                    new List<string> { "서버A(천족)", "서버B(마족)" },
                    2,
                    new DateTime(2026, 7, 25, 15, 0, 0),
                    out catalogAdded,
                    out duplicateCatalogAdded);
                bool secondListingForServer = RelistEngine.SynchronizeRegistrationTargets(
                    twoListingsPerServerState,
                    new List<string> { "서버A(천족)", "서버B(마족)" },
                    2,
                    new DateTime(2026, 7, 25, 15, 1, 0),
                    out catalogAdded,
                    out duplicateCatalogAdded);
                bool thirdListingForServer = RelistEngine.SynchronizeRegistrationTargets(
                    twoListingsPerServerState,
                    new List<string> { "서버A(천족)", "서버B(마족)" },
                    1,
                    new DateTime(2026, 7, 25, 15, 2, 0),
                    out catalogAdded,
                    out duplicateCatalogAdded);
                if (!firstListingForServer ||
                    secondListingForServer ||
                    thirdListingForServer ||
                    twoListingsPerServerState.KnownItemServers.Count != 2 ||
                    twoListingsPerServerState.ReportedMissing.Count != 2)
                {
                    Console.Error.WriteLine("Two-listings-per-server synchronization failed.");
                    return 27;
                }

                // Stale image tags must be removed from the body while the text around them stays.
                // The image extension check is case-insensitive for JPG and rejects GIF.
                string bodyWithoutStaleImages = RelistEngine.RemoveImageTags("<p>앞<img src=\"old.jpg\">뒤</p>");
                if (bodyWithoutStaleImages != "<p>앞뒤</p>" ||
                    !AccountImageStore.IsSupportedImageExtension("sample.JPG") ||
                    AccountImageStore.IsSupportedImageExtension("sample.gif"))
                {
                    Console.Error.WriteLine("Account product image handling failed.");
                    return 10;
                }

                var accountProductTitle = adaptiveTemplate.Clone();
                accountProductTitle.FixedTitle = true;
                // Applying the account title must trim it and clear FixedTitle. NormalizeTitle
                // must return "" for blank input, strip "★" and "!" and collapse spaces, while
                // keeping "+".
                RelistEngine.ApplyAccountProductTitle(accountProductTitle, "  계정 2 전용 닉네임 상품  ");
                if (accountProductTitle.UserTitle != "계정 2 전용 닉네임 상품" ||
                    accountProductTitle.FixedTitle ||
                    AccountTitleStore.NormalizeTitle("   ") != "" ||
                    AccountTitleStore.NormalizeTitle("  ★로제★ 상품!!  ") != "로제 상품" ||
                    AccountTitleStore.NormalizeTitle("닉네임+상품") != "닉네임+상품")
                {
                    Console.Error.WriteLine("Account product title handling failed.");
                    return 13;
                }

                accountProductTitle.CharacterName = "계정1캐릭터";
                // Applying a character name must overwrite the existing one after trimming it and
                // collapsing inner whitespace, CR/LF included, to single spaces.
                RelistEngine.ApplyAccountCharacterName(accountProductTitle, "  계정2   캐릭터  ");
                if (accountProductTitle.CharacterName != "계정2 캐릭터" ||
                    AccountCharacterStore.NormalizeCharacterName("  캐릭터\r\n이름  ") != "캐릭터 이름")
                {
                    Console.Error.WriteLine("Account character name handling failed.");
                    return 20;
                }

                accountProductTitle.UserText = "<p>기존 본문</p>";
                const string rawProductContent = "  첫 줄 <판매>&\r\n둘째 줄  ";
                // Content is normalized first: CRLF becomes LF and the outer whitespace is
                // trimmed. Each line is then HTML-escaped and wrapped in its own <p>. The second
                // call uses blank content, and the check requires the previous body to stay, so
                // blank content never wipes an existing body.
                RelistEngine.ApplyAccountProductContent(accountProductTitle, rawProductContent);
                string normalizedProductBody = accountProductTitle.UserText;
                RelistEngine.ApplyAccountProductContent(accountProductTitle, "   ");
                if (AccountProductContentStore.NormalizeContent(rawProductContent) != "첫 줄 <판매>&\n둘째 줄" ||
                    normalizedProductBody != "<p>첫 줄 &lt;판매&gt;&amp;</p><p>둘째 줄</p>" ||
                    accountProductTitle.UserText != normalizedProductBody)
                {
                    Console.Error.WriteLine("Account product content handling failed.");
                    return 63;
                }

                string normalizedExplicitUnit;
                string rejectedFractionUnit;
                string zeroUnit;
                // Number input must accept full-width digits and thousands separators ("１,２３０"
                // becomes "1230"). A fraction or zero must be rejected, so only positive whole
                // numbers pass.
                if (!ProductRegistrationSettingsDialog.TryNormalizePositiveNumber("１,２３０", out normalizedExplicitUnit) ||
                    normalizedExplicitUnit != "1230" ||
                    ProductRegistrationSettingsDialog.TryNormalizePositiveNumber("1.5", out rejectedFractionUnit) ||
                    ProductRegistrationSettingsDialog.TryNormalizePositiveNumber("0", out zeroUnit))
                {
                    Console.Error.WriteLine("Product registration sale number normalization failed.");
                    return 64;
                }
                // Template whose discount is on. The general-sale checks below require the
                // discount to be switched off after the terms are applied.
                var saleTemplate = new ListingTemplate
                {
                    GameCode = "5799",
                    GameText = "아이온2",
                    ServerCode = "23764",
                    ServerText = "나니아(천족)",
                    UserGoods = "money",
                    GoodsType = "division",
                    UserTitle = "테스트 상품",
                    DiscountUse = true,
                    DiscountQuantity = "10",
                    DiscountQuantityCount = "2",
                    DiscountPrice = "100"
                };
                string accountSavedGeneralQuantity;
                // General sale with quantity "100" and price "1,230" must be accepted. The
                // template becomes general with Quantity "100" and Price "1230", any division
                // minimum is cleared, and the discount is turned off. The out text is empty on
                // success.
                bool generalSaleTermsApplied = ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    saleTemplate,
                    "general",
                    "100",
                    "1,230",
                    "",
                    "",
                    "",
                    "",
                    out accountSavedGeneralQuantity);
                // The same general terms with a price of "999" must be rejected. They are applied
                // to a clone so the accepted template above stays unchanged.
                bool unsavedGeneralQuantityRejected = !ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    saleTemplate.Clone(),
                    "general",
                    "100",
                    "999",
                    "",
                    "",
                    "",
                    "",
                    out rejectedFractionUnit);
                var saleTemplateWithSavedDivisionQuantity = saleTemplate.Clone();
                string accountSavedDivisionQuantity;
                // A division sale with minimum 10, maximum 100, unit 5 and unit price "2,000" must
                // be accepted and stored without separators. Swapping in a minimum of 101, above
                // the maximum, must be rejected.
                bool divisionSaleTermsApplied = ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    saleTemplateWithSavedDivisionQuantity,
                    "division",
                    "",
                    "",
                    "10",
                    "100",
                    "5",
                    "2,000",
                    out accountSavedDivisionQuantity);
                string rejectedDivisionQuantity;
                bool rejectedDivisionQuantityDetected = !ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    saleTemplateWithSavedDivisionQuantity.Clone(),
                    "division",
                    "",
                    "",
                    "101",
                    "100",
                    "5",
                    "2,000",
                    out rejectedFractionUnit);
                // For "item" goods a general sale with no quantity is accepted, since the quantity
                // stays empty. A division sale must accept a unit price of 100 and reject 90 with
                // the same other values.
                var itemSaleTemplate = saleTemplate.Clone();
                itemSaleTemplate.UserGoods = "item";
                itemSaleTemplate.Quantity = "";
                string accountSavedItemQuantity;
                bool itemGeneralSaleTermsApplied = ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    itemSaleTemplate,
                    "general",
                    "",
                    "1,230",
                    "",
                    "",
                    "",
                    "",
                    out accountSavedItemQuantity);
                var itemSaleTemplateWithDivision = itemSaleTemplate.Clone();
                string itemSavedDivisionQuantity;
                bool itemDivisionSaleTermsApplied = ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    itemSaleTemplateWithDivision,
                    "division",
                    "",
                    "",
                    "1",
                    "10",
                    "1",
                    "100",
                    out itemSavedDivisionQuantity);
                bool itemRejectedDivisionPrice = !ProductRegistrationSettingsDialog.TryApplySaleTerms(
                    itemSaleTemplateWithDivision.Clone(),
                    "division",
                    "",
                    "",
                    "1",
                    "10",
                    "1",
                    "90",
                    out rejectedDivisionQuantity);
                // Saved terms with a full-width quantity are normalized, serialized, deserialized
                // and normalized again. The resulting template must carry the plain quantity and
                // price, plus the "만" unit passed in. Default terms must yield a null template
                // together with a non-empty explanation.
                AccountRegistrationSaleTerms normalizedSavedTerms = AccountRegistrationSaleTermsStore.Normalize(
                    new AccountRegistrationSaleTerms { GoodsType = "general", Quantity = "１００", Price = "1,230" });
                var serializer = new JavaScriptSerializer();
                string savedTermsText = serializer.Serialize(normalizedSavedTerms);
                ListingTemplate sharedTermsTemplate = AccountRegistrationSaleTermsStore.CreateTemplate(
                    AccountRegistrationSaleTermsStore.Normalize(serializer.Deserialize<AccountRegistrationSaleTerms>(savedTermsText)),
                    "money",
                    "만",
                    out string sharedTermsPurchaseText);
                ListingTemplate rejectedSharedTerms = AccountRegistrationSaleTermsStore.CreateTemplate(
                    AccountRegistrationSaleTermsStore.CreateDefault(),
                    "money",
                    "만",
                    out string rejectedSharedTermsText);
                // One combined check for every sale-term result above. Each accepted case must
                // also pass HasValidRegistrationValues, and each rejected case must have been
                // refused.
                if (!generalSaleTermsApplied ||
                    accountSavedGeneralQuantity.Length != 0 ||
                    saleTemplate.GoodsType != "general" ||
                    saleTemplate.Quantity != "100" ||
                    saleTemplate.Price != "1230" ||
                    saleTemplate.QuantityMin.Length != 0 ||
                    saleTemplate.DiscountUse ||
                    !RelistEngine.HasValidRegistrationValues(saleTemplate) ||
                    !divisionSaleTermsApplied ||
                    accountSavedDivisionQuantity.Length != 0 ||
                    saleTemplateWithSavedDivisionQuantity.GoodsType != "division" ||
                    saleTemplateWithSavedDivisionQuantity.QuantityMin != "10" ||
                    saleTemplateWithSavedDivisionQuantity.QuantityMax != "100" ||
                    saleTemplateWithSavedDivisionQuantity.DivisionUnit != "5" ||
                    saleTemplateWithSavedDivisionQuantity.DivisionPrice != "2000" ||
                    !RelistEngine.HasValidRegistrationValues(saleTemplateWithSavedDivisionQuantity) ||
                    !itemGeneralSaleTermsApplied ||
                    accountSavedItemQuantity.Length != 0 ||
                    itemSaleTemplate.Quantity.Length != 0 ||
                    itemSaleTemplate.Price != "1230" ||
                    !itemSaleTemplate.IsUsable() ||
                    !RelistEngine.HasValidRegistrationValues(itemSaleTemplate) ||
                    !itemDivisionSaleTermsApplied ||
                    itemSavedDivisionQuantity.Length != 0 ||
                    itemSaleTemplateWithDivision.DivisionPrice != "100" ||
                    !RelistEngine.HasValidRegistrationValues(itemSaleTemplateWithDivision) ||
                    !itemRejectedDivisionPrice ||
                    !unsavedGeneralQuantityRejected ||
                    !rejectedDivisionQuantityDetected ||
                    sharedTermsTemplate == null ||
                    sharedTermsPurchaseText.Length != 0 ||
                    sharedTermsTemplate.Quantity != "100" ||
                    sharedTermsTemplate.Price != "1230" ||
                    sharedTermsTemplate.GamemoneyUnit != "만" ||
                    rejectedSharedTerms != null ||
                    rejectedSharedTermsText.Length == 0)
                {
                    Console.Error.WriteLine("Product registration sale terms failed.");
                    return 65;
                }

                // 만 is 10⁴ and 억 is 10⁸, so quantities of 10000만 must be rewritten as 1억. For the
                // division template, the minimum 10000 becomes 1, the maximum 20000 becomes 2 and
                // the unit 10000 becomes 1, each under the 억 unit.
                var twoHourMoneyTemplate = saleTemplate.Clone();
                twoHourMoneyTemplate.GamemoneyUnit = "만";
                twoHourMoneyTemplate.Quantity = "10000";
                var oneHourMoneyTemplate = saleTemplateWithSavedDivisionQuantity.Clone();
                oneHourMoneyTemplate.GamemoneyUnit = "만";
                oneHourMoneyTemplate.QuantityMin = "10000";
                oneHourMoneyTemplate.QuantityMax = "20000";
                oneHourMoneyTemplate.DivisionUnit = "10000";
                if (!RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(twoHourMoneyTemplate) ||
                    twoHourMoneyTemplate.GamemoneyUnit != "억" ||
                    twoHourMoneyTemplate.Quantity != "1" ||
                    !RelistEngine.NormalizeMarketplaceMoneyQuantityUnit(oneHourMoneyTemplate) ||
                    oneHourMoneyTemplate.GamemoneyUnit != "억" ||
                    oneHourMoneyTemplate.QuantityMin != "1" ||
                    oneHourMoneyTemplate.QuantityMax != "2" ||
                    oneHourMoneyTemplate.DivisionUnit != "1")
                {
                    Console.Error.WriteLine("Marketplace money quantity unit normalization failed.");
                    return 66;
                }

                // The dialog classes check their own layouts and controls, and only their boolean
                // results are used here.
                if (!ProductRegistrationSettingsDialog.VerifyLayoutForSelfTest())
                {
                    Console.Error.WriteLine("Product registration settings dialog layout failed.");
                    return 67;
                }
                if (!RecoveryProductSettingsDialog.VerifyActionControlsForSelfTest())
                {
                    Console.Error.WriteLine("Account settings action controls failed.");
                    return 69;
                }
                // Server text validation after registration must run only when the flag is false,
                // and stored image layout normalization must be allowed only when its flag is
                // true.
                if (!RelistEngine.ShouldValidateRegistrationServerText(false) ||
                    RelistEngine.ShouldValidateRegistrationServerText(true))
                {
                    Console.Error.WriteLine("Post-registration server identity validation policy failed.");
                    return 68;
                }
                if (RelistEngine.ShouldAllowStoredImageLayoutNormalization(false) ||
                    !RelistEngine.ShouldAllowStoredImageLayoutNormalization(true))
                {
                    Console.Error.WriteLine("Post-registration stored image layout policy failed.");
                    return 70;
                }

                // A character-name update is needed only when the texts really differ. Collapsing
                // whitespace must make " 같은   캐릭터 " equal to "같은 캐릭터". An empty second argument
                // still needs an update, while an empty first argument never does.
                if (RelistEngine.ShouldUpdateListingCharacterName("같은 캐릭터", "같은 캐릭터") ||
                    RelistEngine.ShouldUpdateListingCharacterName(" 같은   캐릭터 ", "같은 캐릭터") ||
                    !RelistEngine.ShouldUpdateListingCharacterName("새 캐릭터", "이전 캐릭터") ||
                    !RelistEngine.ShouldUpdateListingCharacterName("새 캐릭터", "") ||
                    RelistEngine.ShouldUpdateListingCharacterName("", "기존 캐릭터"))
                {
                    Console.Error.WriteLine("Listing character name comparison failed.");
                    return 25;
                }

                // Title comparison collapses whitespace the same way. Unlike the character-name
                // rule, an empty second argument must not trigger an update.
                if (RelistEngine.ShouldUpdateListingTitle("같은 상품", "같은 상품") ||
                    RelistEngine.ShouldUpdateListingTitle(" 같은   상품 ", "같은 상품") ||
                    !RelistEngine.ShouldUpdateListingTitle("새 제목", "이전 제목") ||
                    RelistEngine.ShouldUpdateListingTitle("새 제목", ""))
                {
                    Console.Error.WriteLine("Listing title comparison failed.");
                    return 18;
                }

                // A no-break space (U+00A0) and a zero-width space (U+200B) must compare equal to
                // an ordinary space or to nothing, so invisible characters alone never cause a
                // title update.
                if (RelistEngine.ShouldUpdateListingTitle("같은\u00A0상품", "같은 상품") ||
                    RelistEngine.ShouldUpdateListingTitle("같은 \u200B상품", "같은 상품"))
                {
                    Console.Error.WriteLine("Listing title Unicode comparison failed.");
                    return 22;
                }

                // After a registration the count must go up by one: 0 to 1, 4 to 5, 10 to 11. It
                // stops at 150, or at the third argument when one is given, so 5 with a cap of 5
                // stays 5.
                if (RelistEngine.CalculateCountAfterProductRegistration(0, 0) != 1 ||
                    RelistEngine.CalculateCountAfterProductRegistration(4, 0) != 5 ||
                    RelistEngine.CalculateCountAfterProductRegistration(10, 2) != 11 ||
                    RelistEngine.CalculateCountAfterProductRegistration(150, 2) != 150 ||
                    RelistEngine.CalculateCountAfterProductRegistration(4, 0, 5) != 5 ||
                    RelistEngine.CalculateCountAfterProductRegistration(5, 0, 5) != 5)
                {
                    Console.Error.WriteLine("Product registration count failed.");
                    return 19;
                }

                // Recovery state holding a missing real listing and a missing placeholder on the
                // same server.
                var accountRecoveryState = new MacroState();
                accountRecoveryState.KnownItemServers["old-listing"] = "테스트(천족)";
                accountRecoveryState.ReportedMissing.Add("old-listing");
                accountRecoveryState.ItemCounts["old-listing"] = 7;
                accountRecoveryState.KnownItemServers["desired-listing:1:테스트(천족)"] = "테스트(천족)";
                accountRecoveryState.ReportedMissing.Add("desired-listing:1:테스트(천족)");
                // A generic "selected" placeholder id must resolve to the real missing listing on
                // that server. An id that is already known must resolve to itself. A missing
                // recovery target is redundant only when the flag is true and the first count has
                // reached the second.
                if (RelistEngine.ResolvePendingRegistrationReplacementId(
                        accountRecoveryState,
                        "desired-listing:selected:24525:test",
                        "테스트(천족)") != "old-listing" ||
                    RelistEngine.ResolvePendingRegistrationReplacementId(
                        accountRecoveryState,
                        "desired-listing:1:테스트(천족)",
                        "테스트(천족)") != "desired-listing:1:테스트(천족)" ||
                    !RelistEngine.IsMissingRecoveryTargetRedundant(true, 1, 1) ||
                    RelistEngine.IsMissingRecoveryTargetRedundant(true, 0, 1) ||
                    RelistEngine.IsMissingRecoveryTargetRedundant(false, 2, 1))
                {
                    Console.Error.WriteLine("Product registration recovery queue reconciliation failed.");
                    return 78;
                }

                // A completion page is recognized by the success sentence together with "거래번호"
                // followed by "#" and the number. The number, without "#", is the extracted id.
                // Text that only mentions "상품정보" must not count.
                const string completedProductRegistrationPage =
                    "상품이 정상적으로 등록되었습니다.\r\n상품정보\r\n거래번호\r\n#2026072602194323";
                // The guard script is true right away on the registration path. Elsewhere it looks
                // for a visible premium confirm button, either by id or as a "확인" button inside a
                // container mentioning "프리미엄 등록안내". If it finds one, it clicks it at most once
                // every 600 ms, tracked through a data attribute on the button, and returns false.
                // Otherwise the result is whether the submit button is visible. The checks below
                // verify only its substrings.
                const string registrationGuardScript =
                    "location.pathname.indexOf('/myroom/sell/sell_regist.html') >= 0 || (function () {\n" +
                    "    function visible(element) {\n" +
                    "        if (!element) return false;\n" +
                    "        var style = window.getComputedStyle(element);\n" +
                    "        return style.display !== 'none' && style.visibility !== 'hidden' && element.getClientRects().length > 0;\n" +
                    "    }\n" +
                    "    function clean(value) {\n" +
                    "        return String(value || '').replace(/\\s+/g, ' ').trim();\n" +
                    "    }\n" +
                    "    function findPremiumConfirmButton() {\n" +
                    "        var direct = document.getElementById('premium_btn');\n" +
                    "        if (visible(direct)) return direct;\n" +
                    "        var buttons = Array.prototype.slice.call(document.querySelectorAll('button, a, input[type=\"button\"], input[type=\"submit\"]'));\n" +
                    "        for (var i = 0; i < buttons.length; i++) {\n" +
                    "            var button = buttons[i];\n" +
                    "            if (!visible(button)) continue;\n" +
                    "            var label = clean(button.value || button.textContent);\n" +
                    "            if (label !== '확인') continue;\n" +
                    "            var container = button.closest('[role=\"dialog\"], .modal, .layer, .popup, [class*=\"premium\"]') || button.parentElement;\n" +
                    "            var surrounding = clean(container ? (container.innerText || container.textContent) : '');\n" +
                    "            if (surrounding.indexOf('프리미엄 등록안내') >= 0) return button;\n" +
                    "        }\n" +
                    "        return null;\n" +
                    "    }\n" +
                    "    var premiumButton = findPremiumConfirmButton();\n" +
                    "    if (premiumButton) {\n" +
                    "        var now = Date.now();\n" +
                    "        var lastClick = parseInt(premiumButton.getAttribute('data-autorelist-clicked-at') || '0', 10);\n" +
                    "        if (!lastClick || now - lastClick >= 600) {\n" +
                    "            premiumButton.setAttribute('data-autorelist-clicked-at', String(now));\n" +
                    "            premiumButton.click();\n" +
                    "        }\n" +
                    "        return false;\n" +
                    "    }\n" +
                    "    return visible(document.getElementById('reg_submit'));\n" +
                    "})()";
                if (!RelistEngine.IsCompletedProductRegistrationPage(completedProductRegistrationPage) ||
                    RelistEngine.ExtractCompletedProductRegistrationId(completedProductRegistrationPage) != "2026072602194323" ||
                    RelistEngine.IsCompletedProductRegistrationPage("상품정보만 있습니다.") ||
                    !registrationGuardScript.Contains("premium_btn") ||
                    !registrationGuardScript.Contains("프리미엄 등록안내") ||
                    !registrationGuardScript.Contains("data-autorelist-clicked-at") ||
                    !registrationGuardScript.Contains("reg_submit"))
                {
                    Console.Error.WriteLine("Product registration completion page handling failed.");
                    return 21;
                }

                // The state built above goes through a JavaScriptSerializer round trip and
                // Normalize. Every field checked below must survive: hour keys, targets, sets,
                // tick values, the double round-duration estimate within 0.001, and the nested
                // listing template, which must still be usable.
                var serializerSource = new JavaScriptSerializer();
                string serializedState = serializerSource.Serialize(state);
                MacroState restored = serializerSource.Deserialize<MacroState>(serializedState);
                restored.Normalize();
                if (restored.LastUnhideHour != "2026072513"
                    || restored.HourlyTargetPerServer != 75
                    || restored.ServerHourlyTargets["타하바타(천족)"] != 120
                    || !restored.CurrentlyHidden.Contains("123")
                    || !restored.LimitReachedItems.Contains("789")
                    || restored.UnhiddenRelistSuccessCounts["456"] != 1
                    || restored.NextRoundTicks != state.NextRoundTicks
                    || Math.Abs(restored.EstimatedRoundSeconds - 72.5) > 0.001
                    || !restored.ListingTemplates["타하바타(천족)"].IsUsable()
                    || restored.RecoveryLastAttemptTicks["123"] != state.RecoveryLastAttemptTicks["123"]
                    || restored.HiddenDetectedAt["123"] != "07-25 13:10:00"
                    || restored.KnownItemGames["123"] != "아이온2"
                    || !restored.KnownItemPremiumUsage["123"]
                    || restored.AutoPremiumPurchaseTicks["123"] != state.AutoPremiumPurchaseTicks["123"]
                    || restored.AutoPremiumPurchaseHours["123"] != 1
                    || restored.SiteInitialRemainingAttempts["123"] != 150)
                {
                    Console.Error.WriteLine("State serialization failed.");
                    return 6;
                }

                // Listing items are built through lowercase JSON-style members. The checks below
                // read them back through the PascalCase properties, so each property must map to
                // its lowercase source.
                var item = new ListingItem
                {
                    id = "123",
                    name = "테스트",
                    game = "아이온2",
                    title = "테스트 상품",
                    server = "타하바타(천족)",
                    hidden = false,
                    canRelist = true
                };
                var hidden = new ListingItem
                {
                    id = "456",
                    name = "숨김",
                    hidden = true,
                    canRelist = true
                };
                if (!item.CanRelist || item.Hidden || !hidden.Hidden)
                {
                    Console.Error.WriteLine("Visibility state failed.");
                    return 3;
                }

                if (item.Server != "타하바타(천족)"
                    || item.Title != "테스트 상품"
                    || item.Game != "아이온2")
                {
                    Console.Error.WriteLine("Listing field parsing state failed.");
                    return 4;
                }

                var json = "{\"loggedIn\":true,\"items\":[{\"id\":\"789\",\"name\":\"아이온2 테스트\",\"game\":\"아이온2\",\"title\":\"계정 제목\",\"server\":\"테스트(천족)\",\"hidden\":true,\"canRelist\":false,\"premiumKnown\":true,\"premium\":true}]}";
                // A page snapshot JSON with loggedIn and items must parse into one item with
                // hidden, server, game, title and both premium flags intact.
                var parsedPage = PageItems.FromJson(json);
                if (!parsedPage.LoggedIn
                    || parsedPage.Items.Count != 1
                    || !parsedPage.Items[0].Hidden
                    || parsedPage.Items[0].Server != "테스트(천족)"
                    || parsedPage.Items[0].Game != "아이온2"
                    || parsedPage.Items[0].Title != "계정 제목"
                    || !parsedPage.Items[0].PremiumKnown
                    || !parsedPage.Items[0].Premium)
                {
                    Console.Error.WriteLine("Page parsing failed.");
                    return 7;
                }

                // Firestore-style license documents, where every field is wrapped in its typed
                // value (stringValue, timestampValue, integerValue, arrayValue). The first is an
                // active admin license with a far-off expiry. The second has no role and an expiry
                // already in the past.
                const string premiumLicenseDocument =
                    "{\"fields\":{\"status\":{\"stringValue\":\"active\"},\"role\":{\"stringValue\":\"admin\"},\"expiresAt\":{\"timestampValue\":\"2030-12-31T23:59:59Z\"},\"maxDevices\":{\"integerValue\":\"2\"},\"maxAccounts\":{\"integerValue\":\"1\"},\"deviceIds\":{\"arrayValue\":{\"values\":[{\"stringValue\":\"device-a\"}]}},\"displayName\":{\"stringValue\":\"테스트 구매자\"},\"plan\":{\"stringValue\":\"30일 이용권\"}}}";
                const string restrictedLicenseDocument =
                    "{\"fields\":{\"status\":{\"stringValue\":\"active\"},\"expiresAt\":{\"timestampValue\":\"2020-01-01T00:00:00Z\"},\"maxDevices\":{\"integerValue\":\"1\"},\"deviceIds\":{\"arrayValue\":{}},\"displayName\":{\"stringValue\":\"일반 구매자\"},\"plan\":{\"stringValue\":\"테스트\"}}}";
                ProductLicenseInfo premiumLicense = FirebaseProductAuthClient.ParseLicenseForSelfTest(premiumLicenseDocument);
                ProductLicenseInfo restrictedLicense = FirebaseProductAuthClient.ParseLicenseForSelfTest(restrictedLicenseDocument);
                var premiumSession = new ProductAuthSession { License = premiumLicense };
                var restrictedSession = new ProductAuthSession { License = restrictedLicense };
                // The admin license must be active and administrator and may use premium
                // inspection and buyer-account creation, while the expired one may do neither.
                // Both must report MaximumAccounts 3, although the first document says 1 and the
                // second has no such field. The device id must be 64 characters long.
                if (!ProductSessionStore.TestRoundTrip() ||
                    ProductDeviceIdentity.GetDeviceId().Length != 64 ||
                    premiumLicense.Status != "active" ||
                    !premiumLicense.IsAdministrator ||
                    !premiumLicense.IsActive(new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc)) ||
                    restrictedLicense.IsAdministrator ||
                    restrictedLicense.IsActive(DateTime.UtcNow) ||
                    premiumLicense.PasswordChangeRequired ||
                    restrictedLicense.PasswordChangeRequired ||
                    !ProductFeatureAccessPolicy.CanUsePremiumInspection(premiumSession) ||
                    ProductFeatureAccessPolicy.CanUsePremiumInspection(restrictedSession) ||
                    !ProductFeatureAccessPolicy.CanCreateBuyerAccounts(premiumSession) ||
                    ProductFeatureAccessPolicy.CanCreateBuyerAccounts(restrictedSession) ||
                    premiumLicense.MaximumDevices != 2 ||
                    premiumLicense.MaximumAccounts != 3 ||
                    restrictedLicense.MaximumAccounts != 3 ||
                    premiumLicense.DeviceIds.Count != 1 ||
                    premiumLicense.DeviceIds[0] != "device-a" ||
                    premiumLicense.DisplayName != "테스트 구매자" ||
                    premiumLicense.Plan != "30일 이용권" ||
                    premiumLicense.ExpiresAtUtc.Year != 2030)
                {
                    Console.Error.WriteLine("Product authentication support failed.");
                    return 34;
                }

                var buyerRequest = new ProductBuyerAccountRequest
                {
                    Email = "buyer@example.com",
                    Password = "temporary-password",
                    DisplayName = "테스트 구매자",
                    Plan = "30일 이용권",
                    MaximumDevices = 3,
                    MaximumAccounts = 2
                };
                // A buyer license document is built from the request and then parsed back. Its
                // expiry is measured against the current time before the password is cleared, and
                // the 29.99 to 30.01 day window leaves room for the time that passes between
                // building and measuring.
                string buyerLicenseDocument = FirebaseProductAuthClient.BuildBuyerLicenseDocumentForSelfTest(buyerRequest);
                ProductLicenseInfo buyerLicense = FirebaseProductAuthClient.ParseLicenseForSelfTest(buyerLicenseDocument);
                TimeSpan buyerLicenseDuration = buyerLicense.ExpiresAtUtc - DateTime.UtcNow;
                buyerRequest.ClearSensitive();
                int oneDayPlanDays;
                int ignoredPlanDays;
                // A new buyer must get the buyer role, must be active, must be required to change
                // the password and must have no devices. ClearSensitive must empty the password.
                // The allowed plans are exactly the 1, 3, 7 and 30-day plans in that order, so a
                // 15-day plan must be rejected.
                if (buyerLicense.IsAdministrator ||
                    buyerLicense.Role != "buyer" ||
                    buyerLicense.Status != "active" ||
                    buyerLicense.DisplayName != "테스트 구매자" ||
                    buyerLicense.Email != "buyer@example.com" ||
                    buyerLicense.Plan != "30일 이용권" ||
                    buyerLicense.MaximumDevices != 3 ||
                    buyerLicense.MaximumAccounts != 2 ||
                    !buyerLicense.PasswordChangeRequired ||
                    buyerLicense.DeviceIds.Count != 0 ||
                    buyerLicenseDuration.TotalDays < 29.99 ||
                    buyerLicenseDuration.TotalDays > 30.01 ||
                    string.Join("|", ProductBuyerAccountRequest.GetAllowedPlanNames()) != "1일 이용권|3일 이용권|7일 이용권|30일 이용권" ||
                    !ProductBuyerAccountRequest.TryGetPlanDurationDays("1일 이용권", out oneDayPlanDays) ||
                    oneDayPlanDays != 1 ||
                    ProductBuyerAccountRequest.TryGetPlanDurationDays("15일 이용권", out ignoredPlanDays) ||
                    buyerRequest.Password.Length != 0)
                {
                    Console.Error.WriteLine("Buyer account creation document failed.");
                    return 39;
                }

                var buyerSession = new ProductAuthSession { License = buyerLicense };
                // The appearance store keeps session-level settings. For a buyer, dark theme is
                // forced and light theme becomes unavailable: the mode reads Dark, and resolving a
                // Light request still gives dark. The admin and null sessions must not be forced.
                ApplicationAppearanceSettingsStore.ConfigureForSession(buyerSession);
                bool buyerDarkThemeRestricted =
                    ApplicationThemeAccessPolicy.ShouldForceDarkTheme(buyerSession) &&
                    !ApplicationThemeAccessPolicy.ShouldForceDarkTheme(premiumSession) &&
                    !ApplicationThemeAccessPolicy.ShouldForceDarkTheme(null) &&
                    !ApplicationAppearanceSettingsStore.IsLightThemeAvailable &&
                    ApplicationAppearanceSettingsStore.GetMode() == ApplicationThemeMode.Dark &&
                    ApplicationAppearanceSettingsStore.ResolveDarkTheme(ApplicationThemeMode.Light);
                // The store is reconfigured for the admin session before the result is checked, so
                // the buyer restriction does not stay in the store after this section. The light
                // theme must be available again.
                ApplicationAppearanceSettingsStore.ConfigureForSession(premiumSession);
                if (!buyerDarkThemeRestricted || !ApplicationAppearanceSettingsStore.IsLightThemeAvailable)
                {
                    Console.Error.WriteLine("Buyer dark-theme restriction policy failed.");
                    return 71;
                }

                // The payment and purchase dialog classes verify their own discount and layout
                // rules, and only their boolean results are used here.
                if (!ProductPaymentApi.VerifyDiscountPolicyForSelfTest() ||
                    !ProductPurchaseDialog.VerifyDiscountLayoutForSelfTest() ||
                    !ProductPurchaseDialog.VerifyAccountUpgradeLayoutForSelfTest() ||
                    !ProductPaymentSettingsDialog.VerifyDiscountSettingsLayoutForSelfTest() ||
                    !ProductPromotionUsageDialog.VerifyLayoutForSelfTest())
                {
                    Console.Error.WriteLine("Payment, discount-code, or additional-account purchase support failed.");
                    return 72;
                }

                // Building an update document and parsing it back must carry every edited field
                // through, including a suspended status and the new expiry year.
                ProductLicenseInfo updatedBuyerLicense = FirebaseProductAuthClient.ParseLicenseForSelfTest(
                    FirebaseProductAuthClient.BuildBuyerLicenseUpdateDocumentForSelfTest(new ProductBuyerLicenseUpdateRequest
                    {
                        UserId = "buyer-user-id",
                        Email = "updated-buyer@example.com",
                        DisplayName = "수정된 구매자",
                        Plan = "7일 이용권",
                        Status = "suspended",
                        ExpiresAtUtc = new DateTime(2031, 7, 30, 12, 0, 0, DateTimeKind.Utc),
                        MaximumDevices = 4,
                        MaximumAccounts = 1
                    }));
                // An explicit booleanValue of false must clear PasswordChangeRequired, and the
                // completion document must contain that same false value.
                ProductLicenseInfo passwordChangedLicense = FirebaseProductAuthClient.ParseLicenseForSelfTest(
                    "{\"fields\":{\"status\":{\"stringValue\":\"active\"},\"role\":{\"stringValue\":\"buyer\"},\"expiresAt\":{\"timestampValue\":\"2030-12-31T23:59:59Z\"},\"maxDevices\":{\"integerValue\":\"1\"},\"maxAccounts\":{\"integerValue\":\"1\"},\"deviceIds\":{\"arrayValue\":{}},\"passwordChangeRequired\":{\"booleanValue\":false}}}");
                string passwordChangeCompletionDocument = FirebaseProductAuthClient.BuildPasswordChangeCompletionDocumentForSelfTest();
                // A list response is built from the admin and buyer documents, with a "name" path
                // added to each. Parsing must drop the admin entry and take the last path segment
                // as the buyer's user id.
                Dictionary<string, object> buyerListDocument = serializerSource.Deserialize<Dictionary<string, object>>(buyerLicenseDocument);
                buyerListDocument["name"] = "projects/test/databases/(default)/documents/app_licenses/buyer-user-id";
                Dictionary<string, object> administratorListDocument = serializerSource.Deserialize<Dictionary<string, object>>(premiumLicenseDocument);
                administratorListDocument["name"] = "projects/test/databases/(default)/documents/app_licenses/admin-user-id";
                var licenseListResponse = new Dictionary<string, object>();
                licenseListResponse["documents"] = new object[] { administratorListDocument, buyerListDocument };
                List<ProductBuyerLicenseRecord> buyerRecords = FirebaseProductAuthClient.ParseBuyerLicenseListForSelfTest(
                    serializerSource.Serialize(licenseListResponse));
                if (updatedBuyerLicense.Email != "updated-buyer@example.com" ||
                    updatedBuyerLicense.DisplayName != "수정된 구매자" ||
                    updatedBuyerLicense.Plan != "7일 이용권" ||
                    updatedBuyerLicense.Status != "suspended" ||
                    updatedBuyerLicense.MaximumDevices != 4 ||
                    updatedBuyerLicense.MaximumAccounts != 1 ||
                    updatedBuyerLicense.ExpiresAtUtc.Year != 2031 ||
                    buyerRecords.Count != 1 ||
                    buyerRecords[0].UserId != "buyer-user-id" ||
                    buyerRecords[0].License.Email != "buyer@example.com" ||
                    buyerRecords[0].License.MaximumAccounts != 2 ||
                    !buyerRecords[0].License.PasswordChangeRequired ||
                    passwordChangedLicense.PasswordChangeRequired ||
                    passwordChangeCompletionDocument.IndexOf("\"booleanValue\":false", StringComparison.Ordinal) < 0)
                {
                    Console.Error.WriteLine("Buyer administrator page data handling failed.");
                    return 41;
                }

                Dictionary<string, object> deletionCommit = serializerSource.Deserialize<Dictionary<string, object>>(
                    FirebaseProductAuthClient.BuildBuyerDeletionCommitForSelfTest("buyer-user-id"));
                // The deserialized "writes" array may arrive as object[] or as ArrayList, so both
                // shapes are accepted. Writes without a "delete" key yield "".
                IEnumerable<object> deletionWrites = deletionCommit["writes"] as object[];
                if (deletionWrites == null)
                {
                    var deletionWriteList = deletionCommit["writes"] as ArrayList;
                    if (deletionWriteList != null)
                    {
                        deletionWrites = deletionWriteList.Cast<object>();
                    }
                }
                List<string> deletedPaths = deletionWrites == null
                    ? new List<string>()
                    : deletionWrites
                        .OfType<Dictionary<string, object>>()
                        .Select(write =>
                        {
                            object deletedPath;
                            return write.TryGetValue("delete", out deletedPath)
                                ? Convert.ToString(deletedPath, CultureInfo.InvariantCulture)
                                : "";
                        })
                        .ToList();
                // The commit must delete 302 distinct paths, which equals 30 × 10 image-chunk
                // paths plus the two documents checked last. The first and last chunk names, the
                // user-settings document and the license document must all be among them.
                if (deletedPaths.Count != 302 ||
                    deletedPaths.Distinct(StringComparer.Ordinal).Count() != 302 ||
                    !deletedPaths.Any(path => path.EndsWith("/app_user_settings/buyer-user-id/image_chunks/account-1-chunk-000", StringComparison.Ordinal)) ||
                    !deletedPaths.Any(path => path.EndsWith("/app_user_settings/buyer-user-id/image_chunks/account-30-chunk-009", StringComparison.Ordinal)) ||
                    !deletedPaths.Any(path => path.EndsWith("/app_user_settings/buyer-user-id", StringComparison.Ordinal)) ||
                    !deletedPaths.Any(path => path.EndsWith("/app_licenses/buyer-user-id", StringComparison.Ordinal)))
                {
                    Console.Error.WriteLine("Buyer deletion commit construction failed.");
                    return 44;
                }

                PurchaseApplicationAlertSettings alertSettings;
                PurchaseApplicationAlertSettings legacyAlertSettings;
                // Alert settings are stored as "enabled|volume|popup". A two-field value must
                // still parse, with popup off. Serialization must clamp the volume to 100, and
                // NormalizeVolume must raise -5 to 0. The message for index 0 names the account as
                // "계정1", so the label is one-based.
                if (!AccountPurchaseApplicationAlertSettingsStore.TryParse("1|87|1", out alertSettings) ||
                    !alertSettings.Enabled ||
                    alertSettings.Volume != 87 ||
                    !alertSettings.PopupEnabled ||
                    !AccountPurchaseApplicationAlertSettingsStore.TryParse("1|87", out legacyAlertSettings) ||
                    legacyAlertSettings.PopupEnabled ||
                    AccountPurchaseApplicationAlertSettingsStore.Serialize(false, 125, true) != "0|100|1" ||
                    AccountPurchaseApplicationAlertSettingsStore.NormalizeVolume(-5) != 0 ||
                    PurchaseApplicationAlertPlayer.BuildMessage(0) != "계정1에서 구매신청이 들어왔습니다")
                {
                    Console.Error.WriteLine("Purchase application alert settings failed.");
                    return 45;
                }

                // An increase is reported only on the second consecutive sighting of a higher
                // count, and previousCount then returns the value before the increase. Trace: 4 is
                // the baseline (false), 5 first seen (false), 5 again (true, previous 4), 5
                // unchanged (false), 3 is a drop (false), 4 first seen (false), 4 again (true,
                // previous 3).
                var purchaseCountTracker = new PurchaseApplicationCountTracker();
                int ignoredPreviousCount;
                int firstConfirmedPreviousCount;
                int secondConfirmedPreviousCount;
                if (purchaseCountTracker.Observe(4, out ignoredPreviousCount) ||
                    purchaseCountTracker.Observe(5, out ignoredPreviousCount) ||
                    !purchaseCountTracker.Observe(5, out firstConfirmedPreviousCount) ||
                    firstConfirmedPreviousCount != 4 ||
                    purchaseCountTracker.Observe(5, out ignoredPreviousCount) ||
                    purchaseCountTracker.Observe(3, out ignoredPreviousCount) ||
                    purchaseCountTracker.Observe(4, out ignoredPreviousCount) ||
                    !purchaseCountTracker.Observe(4, out secondConfirmedPreviousCount) ||
                    secondConfirmedPreviousCount != 3)
                {
                    Console.Error.WriteLine("Purchase application count tracking failed.");
                    return 46;
                }

                var pendingCountTracker = new PurchaseApplicationCountTracker();
                bool firstObservationPending;
                bool increasePending;
                int confirmedPendingPreviousCount;
                bool confirmedStillPending;
                // The pending output marks an increase seen once but not yet confirmed. It is
                // false for the first observation (2), true for the first sighting of 3, and false
                // again once 3 is confirmed with previous 2.
                if (pendingCountTracker.Observe(2, out ignoredPreviousCount, out firstObservationPending) ||
                    firstObservationPending ||
                    pendingCountTracker.Observe(3, out ignoredPreviousCount, out increasePending) ||
                    !increasePending ||
                    !pendingCountTracker.Observe(3, out confirmedPendingPreviousCount, out confirmedStillPending) ||
                    confirmedPendingPreviousCount != 2 ||
                    confirmedStillPending)
                {
                    Console.Error.WriteLine("Purchase application pending tracking failed.");
                    return 46;
                }

                var firstChatTarget = new PurchaseChatTarget { tradeId = "100001", channelNo = "", tradeType = "sell" };
                var secondChatTarget = new PurchaseChatTarget { tradeId = "100002", channelNo = "", tradeType = "sell" };
                var chatSnapshotTracker = new PurchaseChatTargetSnapshotTracker();
                // Before any baseline is captured, PreviewNew must report nothing, so the first
                // sight of existing chats never alerts.
                if (chatSnapshotTracker.PreviewNew(new[] { firstChatTarget }, 1).Count != 0)
                {
                    Console.Error.WriteLine("Purchase chat snapshot initialization failed.");
                    return 46;
                }

                var initialChatTracker = new PurchaseChatTargetSnapshotTracker();
                // The initial capture records every target as seen and returns only the limit's
                // worth, here the first one. A later preview of the same targets must then report
                // nothing.
                List<PurchaseChatTarget> initialChatSelection = initialChatTracker.CaptureInitialAndSelectRecent(
                    new[] { firstChatTarget, secondChatTarget },
                    1);
                if (initialChatSelection.Count != 1 ||
                    initialChatSelection[0].TradeId != "100001" ||
                    initialChatTracker.PreviewNew(new[] { firstChatTarget, secondChatTarget }, 2).Count != 0)
                {
                    Console.Error.WriteLine("Purchase chat initial selection failed.");
                    return 46;
                }

                // After a baseline holding only the first trade, a preview must report only the
                // second one as new.
                chatSnapshotTracker.CaptureBaseline(new[] { firstChatTarget });
                List<PurchaseChatTarget> newChatTargets = chatSnapshotTracker.PreviewNew(new[] { firstChatTarget, secondChatTarget }, 1);
                if (newChatTargets.Count != 1 || newChatTargets[0].TradeId != "100002")
                {
                    Console.Error.WriteLine("Purchase chat snapshot comparison failed.");
                    return 46;
                }

                // Commit marks the previewed targets as handled. The second commit, with fewer
                // current targets and nothing new, must not forget the second trade, because it
                // must stay unreported when it shows up again.
                chatSnapshotTracker.Commit(new[] { firstChatTarget, secondChatTarget }, newChatTargets);
                chatSnapshotTracker.Commit(new[] { firstChatTarget }, Array.Empty<PurchaseChatTarget>());
                if (chatSnapshotTracker.PreviewNew(new[] { firstChatTarget, secondChatTarget }, 2).Count != 0)
                {
                    Console.Error.WriteLine("Purchase chat duplicate prevention failed.");
                    return 46;
                }

                // Trades are first registered by seeing them. A trade counts as completed only
                // when it is missing from two observations in a row: the first absence returns
                // nothing and the second returns its id.
                var tradeCompletionTracker = new PurchaseTradeCompletionTracker();
                if (tradeCompletionTracker.Observe(new[] { firstChatTarget, secondChatTarget }).Count != 0 ||
                    tradeCompletionTracker.Observe(new[] { secondChatTarget }).Count != 0)
                {
                    Console.Error.WriteLine("Purchase trade completion confirmation started too early.");
                    return 46;
                }

                List<string> completedTradeIds = tradeCompletionTracker.Observe(new[] { secondChatTarget });
                // Once reported, a completed trade must not be reported again, even when it
                // reappears.
                if (completedTradeIds.Count != 1 ||
                    completedTradeIds[0] != firstChatTarget.TradeId ||
                    tradeCompletionTracker.Observe(new[] { firstChatTarget, secondChatTarget }).Count != 0)
                {
                    Console.Error.WriteLine("Purchase trade completion tracking failed.");
                    return 46;
                }

                // Slot keys are the hour as yyyyMMddHH followed by a letter for the quarter hour:
                // A for :00–:14, B for :15–:29, C for :30–:44 and D for :45–:59. 14:00 starts
                // again at A.
                if (RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 0, 0)) != "2026073013A" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 14, 59)) != "2026073013A" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 15, 0)) != "2026073013B" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 29, 59)) != "2026073013B" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 30, 0)) != "2026073013C" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 44, 59)) != "2026073013C" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 45, 0)) != "2026073013D" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 13, 59, 59)) != "2026073013D" ||
                    RelistEngine.BuildUnhideAttemptSlotKey(new DateTime(2026, 7, 30, 14, 0, 0)) != "2026073014A")
                {
                    Console.Error.WriteLine("Twice-hourly hidden item retry scheduling failed.");
                    return 48;
                }

                // Four cases: (5, 100) and (4, 20) count as large, while (3, 20) and (0, 20) do
                // not.
                if (!RelistEngine.IsLargeMissingBatch(5, 100) ||
                    !RelistEngine.IsLargeMissingBatch(4, 20) ||
                    RelistEngine.IsLargeMissingBatch(3, 20) ||
                    RelistEngine.IsLargeMissingBatch(0, 20))
                {
                    Console.Error.WriteLine("Large missing-listing verification policy failed.");
                    return 49;
                }

                // A preflight result needs interactive resolution only when it lists missing
                // servers, unmatched current servers or submitted but unverified registrations.
                // Null and empty results must not need it.
                var emptyPreflight = new MarketplaceStartPreflightResult();
                var missingServerPreflight = new MarketplaceStartPreflightResult();
                missingServerPreflight.MissingServers.Add(new MarketplaceServerOption());
                var unmatchedServerPreflight = new MarketplaceStartPreflightResult();
                unmatchedServerPreflight.UnmatchedCurrentServers.Add("확인 필요 서버");
                var unverifiedRegistrationPreflight = new MarketplaceStartPreflightResult();
                unverifiedRegistrationPreflight.SubmittedUnverifiedRegistrations.Add(new SubmittedUnverifiedRegistration());
                if (MainForm.RequiresInteractiveStartResolution(null) ||
                    MainForm.RequiresInteractiveStartResolution(emptyPreflight) ||
                    !MainForm.RequiresInteractiveStartResolution(missingServerPreflight) ||
                    !MainForm.RequiresInteractiveStartResolution(unmatchedServerPreflight) ||
                    !MainForm.RequiresInteractiveStartResolution(unverifiedRegistrationPreflight))
                {
                    Console.Error.WriteLine("All-account start interaction deferral policy failed.");
                    return 77;
                }

                // Adding an account is allowed only when the first flag is true and the third is
                // false; the other two flags are false in every case tried.
                if (!MainForm.CanEnableAddAccountAction(true, false, false, false) ||
                    MainForm.CanEnableAddAccountAction(false, false, false, false) ||
                    MainForm.CanEnableAddAccountAction(true, false, true, false))
                {
                    Console.Error.WriteLine("Initial add-account button state policy failed.");
                    return 78;
                }

                // Round trip of a release document. The "v" prefix must be stripped from the
                // version, the URL scheme lowercased and the hash lowercased. The parsed release
                // must also get a non-default update time.
                ProductReleaseInfo parsedRelease = FirebaseProductAuthClient.ParseProductReleaseForSelfTest(
                    FirebaseProductAuthClient.BuildProductReleaseDocumentForSelfTest(new ProductReleaseInfo
                    {
                        LatestVersion = "v1.41",
                        DownloadUrl = "HTTPS://product-site.example/downloads/itemmania-auto-relist-v1.41.zip",
                        Sha256 = new string('A', 64),
                        SizeBytes = 1234L,
                        Message = "업데이트 확인 테스트"
                    }));
                // Validate must throw ProductAuthException for a release served over plain HTTP.
                // Any other exception type is not caught here and would end the run with code 9.
                bool insecureReleaseRejected = false;
                try
                {
                    new ProductReleaseInfo
                    {
                        LatestVersion = "6.46",
                        DownloadUrl = "http://release-host.example/downloads/unsafe.exe",
                        Sha256 = new string('a', 64),
                        SizeBytes = 1L
                    }.Validate();
                }
                catch (ProductAuthException)
                {
                    insecureReleaseRejected = true;
                }

                Uri normalizedDownloadUri;
                string normalizedDownloadExtension;
                Uri ignoredDownloadUri;
                string ignoredDownloadText;
                string normalizedSha256;
                // Download URLs are accepted only over HTTPS from the two expected hosts, with a
                // .exe or .zip name and no query string. A different host, the expected host used
                // as a prefix of another domain, an added query and an encoded ".." segment must
                // all be rejected. SHA-256 text must be 64 hex digits and comes back lowercased.
                // Package size must be 1 byte to 52428800 bytes (50 MiB), inclusive.
                bool updatePackageSecurityVerified =
                    ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://release-host.example/downloads/itemmania-auto-relist-v4.72.exe", out normalizedDownloadUri, out normalizedDownloadExtension) &&
                    normalizedDownloadUri.AbsoluteUri == "https://release-host.example/downloads/itemmania-auto-relist-v4.72.exe" &&
                    normalizedDownloadExtension == ".exe" &&
                    ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://product-site.example/downloads/itemmania-auto-relist-v1.40.zip", out ignoredDownloadUri, out ignoredDownloadText) &&
                    ProductUpdatePackageSecurity.TryNormalizeSha256(new string('F', 64), out normalizedSha256) &&
                    normalizedSha256 == new string('f', 64) &&
                    ProductUpdatePackageSecurity.IsAllowedPackageSize(1L) &&
                    ProductUpdatePackageSecurity.IsAllowedPackageSize(52428800L) &&
                    !ProductUpdatePackageSecurity.IsAllowedPackageSize(0L) &&
                    !ProductUpdatePackageSecurity.IsAllowedPackageSize(52428801L) &&
                    !ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://evil.example/downloads/itemmania-auto-relist-v4.72.exe", out ignoredDownloadUri, out ignoredDownloadText) &&
                    !ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://release-host.example.evil.example/downloads/itemmania-auto-relist-v4.72.exe", out ignoredDownloadUri, out ignoredDownloadText) &&
                    !ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://release-host.example/downloads/itemmania-auto-relist-v4.72.exe?source=other", out ignoredDownloadUri, out ignoredDownloadText) &&
                    !ProductUpdatePackageSecurity.TryNormalizeDownloadUri("https://release-host.example/downloads/%2e%2e/itemmania-auto-relist-v4.72.exe", out ignoredDownloadUri, out ignoredDownloadText) &&
                    !ProductUpdatePackageSecurity.TryNormalizeSha256(new string('g', 64), out ignoredDownloadText);
                // The installer's package preparation is checked against this executable and only
                // runs if every URL and hash check has passed.
                updatePackageSecurityVerified = updatePackageSecurityVerified &&
                    ProductUpdateInstaller.VerifyPackagePreparationForSelfTest(Application.ExecutablePath);

                Version shortVersion;
                Version fullVersion;
                Version version100;
                Version version101;
                Version version651;
                bool releaseHandlingVerified =
                    ProductApplicationVersion.TryParse("4.72", out shortVersion) &&
                    ProductApplicationVersion.TryParse("4.72.0.0", out fullVersion) &&
                    ProductApplicationVersion.Compare(shortVersion, fullVersion) == 0 &&
                    ProductApplicationVersion.TryParse("1.00", out version100) &&
                    ProductApplicationVersion.TryParse("1.01", out version101) &&
                    ProductApplicationVersion.TryParse("6.51", out version651) &&
                    ProductApplicationVersion.IsUpdateTarget(version100, version651) &&
                    ProductApplicationVersion.IsUpdateTarget(version651, version100) &&
                    ProductApplicationVersion.IsUpdateTarget(version101, version100) &&
                    !ProductApplicationVersion.IsUpdateTarget(version100, version101) &&
                    !ProductApplicationVersion.IsUpdateTarget(version100, version100) &&
                    ProductApplicationVersion.CurrentText == "1.40" &&
                    parsedRelease.LatestVersion == "1.41" &&
                    parsedRelease.IsUpdateAvailable &&
                    parsedRelease.HasSecureDownloadUrl &&
                    parsedRelease.HasVerifiedDownloadPackage &&
                    parsedRelease.DownloadUrl == "https://product-site.example/downloads/itemmania-auto-relist-v1.41.zip" &&
                    parsedRelease.Sha256 == new string('a', 64) &&
                    parsedRelease.SizeBytes == 1234L &&
                    parsedRelease.Message == "업데이트 확인 테스트" &&
                    parsedRelease.UpdatedAtUtc != default(DateTime) &&
                    insecureReleaseRejected &&
                    !ProductUpdateNotificationPolicy.ShouldNotify(parsedRelease, "1.41") &&
                    ProductUpdateNotificationPolicy.ShouldNotify(parsedRelease, "1.40") &&
                    updatePackageSecurityVerified;
                if (!releaseHandlingVerified)
                {
                    Console.Error.WriteLine("Product release update handling failed.");
                    return 43;
                }

                // Each user gets a 64-character fingerprint, and different user ids must give
                // different fingerprints. When the stored and current fingerprints match, the
                // storage root stays the base path. Otherwise it must move to a "Users" subfolder
                // named by the current fingerprint. Paths are compared in full form, ignoring
                // case.
                string firstUserFingerprint = ProductAccountStorageScope.CreateUserFingerprintForSelfTest("firebase-user-a");
                string secondUserFingerprint = ProductAccountStorageScope.CreateUserFingerprintForSelfTest("firebase-user-b");
                string storageScopeRoot = Path.Combine(Path.GetTempPath(), "itemmania-storage-scope-test");
                string sameUserRoot = ProductAccountStorageScope.ResolveRootPathForSelfTest(storageScopeRoot, firstUserFingerprint, firstUserFingerprint);
                string otherUserRoot = ProductAccountStorageScope.ResolveRootPathForSelfTest(storageScopeRoot, firstUserFingerprint, secondUserFingerprint);
                if (firstUserFingerprint.Length != 64 ||
                    secondUserFingerprint.Length != 64 ||
                    string.Equals(firstUserFingerprint, secondUserFingerprint, StringComparison.Ordinal) ||
                    !string.Equals(sameUserRoot, Path.GetFullPath(storageScopeRoot), StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(otherUserRoot, Path.Combine(Path.GetFullPath(storageScopeRoot), "Users", secondUserFingerprint), StringComparison.OrdinalIgnoreCase))
                {
                    Console.Error.WriteLine("Product account storage isolation failed.");
                    return 37;
                }

                // A body image replacement is retried only for an ordinary failure when the flag
                // is false. A success, a hidden item, a null result, or a failure with the flag
                // set must not be retried.
                if (!RelistEngine.ShouldRetryBodyImageReplacement(RelistResult.Failed("일시적 오류"), false) ||
                    RelistEngine.ShouldRetryBodyImageReplacement(RelistResult.Ok("성공"), false) ||
                    RelistEngine.ShouldRetryBodyImageReplacement(RelistResult.HiddenItem(), false) ||
                    RelistEngine.ShouldRetryBodyImageReplacement(RelistResult.Failed("등록 한도 초과"), true) ||
                    RelistEngine.ShouldRetryBodyImageReplacement(null, false))
                {
                    Console.Error.WriteLine("Body image replacement retry policy failed.");
                    return 79;
                }

                // Progress is read from NextRun only while RunState is the content/photo change
                // state. "12/42 · ..." must give 12 of 42 shown as "12 / 42", and "재시도 1/2" must
                // give 1 of 2 with the retry prefix kept. Under any other RunState, such as
                // stopped, nothing is parsed, even if NextRun has the same text.
                var manualChangeStatus = new EngineStatus { RunState = "내용·사진 변경 중", NextRun = "12/42 · 실패 1개 재시도 예정" };
                var manualRetryStatus = new EngineStatus { RunState = "내용·사진 변경 중", NextRun = "재시도 1/2" };
                int manualChangeCurrent;
                int manualChangeTotal;
                string manualChangeText;
                int manualRetryCurrent;
                int manualRetryTotal;
                string manualRetryText;
                int ignoredProgressCurrent;
                int ignoredProgressTotal;
                string ignoredProgressText;
                // Every real recovery action must open the dashboard, and None must not.
                if (!MainForm.ShouldShowDashboardForRecoveryAction(RecoverySettingsAction.ReplaceBodyImages) ||
                    !MainForm.ShouldShowDashboardForRecoveryAction(RecoverySettingsAction.CheckTitlesAndCharacters) ||
                    !MainForm.ShouldShowDashboardForRecoveryAction(RecoverySettingsAction.ReplaceAllProductDetails) ||
                    MainForm.ShouldShowDashboardForRecoveryAction(RecoverySettingsAction.None) ||
                    !MainForm.TryGetManualChangeProgress(manualChangeStatus, out manualChangeCurrent, out manualChangeTotal, out manualChangeText) ||
                    manualChangeCurrent != 12 ||
                    manualChangeTotal != 42 ||
                    manualChangeText != "12 / 42" ||
                    !MainForm.TryGetManualChangeProgress(manualRetryStatus, out manualRetryCurrent, out manualRetryTotal, out manualRetryText) ||
                    manualRetryCurrent != 1 ||
                    manualRetryTotal != 2 ||
                    manualRetryText != "재시도 1 / 2" ||
                    MainForm.TryGetManualChangeProgress(
                        new EngineStatus { RunState = "중지됨", NextRun = "12/42" },
                        out ignoredProgressCurrent,
                        out ignoredProgressTotal,
                        out ignoredProgressText))
                {
                    Console.Error.WriteLine("Manual change dashboard progress policy failed.");
                    return 80;
                }

                // The runtime log and cloud notification classes check their own serialization and
                // layout, and only their boolean results are used here.
                if (!FirebaseProductRuntimeLogClient.VerifySerializationForSelfTest() ||
                    !ProductCloudNotificationCoordinator.VerifyForSelfTest() ||
                    !FirebaseProductCloudNotificationClient.VerifyForSelfTest() ||
                    !ProductRuntimeLogViewerDialog.VerifyLayoutForSelfTest())
                {
                    Console.Error.WriteLine("Product runtime log synchronization failed.");
                    return 47;
                }

                // A payload of four per-account settings files, normalized and serialized. Its
                // SHA-256 over the UTF-8 JSON goes into the document's payloadHash field, next to
                // the JSON itself as a string value serialized a second time. The parsed document
                // must therefore match the hash and give back the original file texts.
                var cloudPayload = new ProductCloudSettingsPayload
                {
                    Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["product-title-account-1.txt"] = "클라우드 동기화 테스트",
                        ["product-content-account-1.txt"] = "첫 줄\r\n둘째 줄",
                        ["market-scope-account-1.json"] = "{\"SchemaVersion\":1,\"GameName\":\"아이온2\",\"GameCode\":\"5799\",\"TradeCategory\":\"etc\"}",
                        ["registration-sale-terms-account-1.json"] = "{\"SchemaVersion\":1,\"GoodsType\":\"division\",\"Quantity\":\"\",\"Price\":\"\",\"QuantityMin\":\"3\",\"QuantityMax\":\"999999\",\"DivisionUnit\":\"1\",\"DivisionPrice\":\"1000\"}"
                    }
                };
                cloudPayload.Normalize();
                string cloudPayloadJson = serializerSource.Serialize(cloudPayload);
                string cloudPayloadHash = ProductCloudLocalSnapshot.ComputeSha256ForSelfTest(Encoding.UTF8.GetBytes(cloudPayloadJson));
                ProductCloudSettingsDocument cloudDocument = FirebaseProductCloudSettingsClient.ParseSettingsDocumentForSelfTest(string.Concat(
                    "{\"fields\":{\"schemaVersion\":{\"integerValue\":\"1\"},\"revision\":{\"integerValue\":\"3\"},\"payloadJson\":{\"stringValue\":",
                    serializerSource.Serialize(cloudPayloadJson),
                    "},\"payloadHash\":{\"stringValue\":\"",
                    cloudPayloadHash,
                    "\"},\"updatedAt\":{\"timestampValue\":\"2030-12-31T23:59:59Z\"},\"updatedByDevice\":{\"stringValue\":\"ABCDEF123456\"}}}"));
                // Marketplace scope normalization must trim the game name, strip the "game-"
                // prefix from the code and map the Korean category "기타" to "etc". The key joins
                // code, name and category with "|".
                AccountMarketplaceScope normalizedMarketplaceScope = AccountMarketplaceScopeStore.Normalize(new AccountMarketplaceScope
                {
                    GameName = "  아이온2  ",
                    GameCode = "game-5799",
                    TradeCategory = "기타"
                });
                string cloudSaleTerms = cloudDocument.Payload.Files["registration-sale-terms-account-1.json"];
                // Cloud sync must allow settings files (titles, content, theme, alerts, premium
                // hours, intervals, scope, sale terms, account counts), including those of the
                // fourth account. Credential files, other-listing data and any name with a
                // parent-directory path must be refused. Chunks hold 524288 bytes (512 KiB): 1
                // byte or exactly 524288 bytes is one chunk, one byte more is two, and 5242879
                // bytes is ten.
                if (!ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("product-title-account-1.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("product-content-account-1.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("ui-theme.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("purchase-application-alert-account-1.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("auto-premium-hours-account-1.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("premium-inquiry-interval.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("market-scope-account-1.json") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("registration-sale-terms-account-1.json") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("product-title-account-4.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("administrator-regular-account-count.txt") ||
                    !ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("buyer-regular-account-count.txt") ||
                    ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("credentials-account-1.dat") ||
                    ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("premium-other-listings-account-1.json") ||
                    ProductCloudSettingsFilePolicy.IsAllowedForSelfTest("..\\credentials-account-1.dat") ||
                    ProductCloudLocalSnapshot.GetChunkCountForSelfTest(1L) != 1 ||
                    ProductCloudLocalSnapshot.GetChunkCountForSelfTest(524288L) != 1 ||
                    ProductCloudLocalSnapshot.GetChunkCountForSelfTest(524289L) != 2 ||
                    ProductCloudLocalSnapshot.GetChunkCountForSelfTest(5242879L) != 10 ||
                    cloudDocument.Revision != 3L ||
                    cloudDocument.Payload.Files["product-title-account-1.txt"] != "클라우드 동기화 테스트" ||
                    cloudDocument.Payload.Files["product-content-account-1.txt"] != "첫 줄\r\n둘째 줄" ||
                    cloudDocument.Payload.Files["market-scope-account-1.json"].IndexOf("\"GameCode\":\"5799\"", StringComparison.Ordinal) < 0 ||
                    cloudSaleTerms.IndexOf("\"GoodsType\":\"division\"", StringComparison.Ordinal) < 0 ||
                    cloudSaleTerms.IndexOf("\"QuantityMin\":\"3\"", StringComparison.Ordinal) < 0 ||
                    cloudSaleTerms.IndexOf("\"QuantityMax\":\"999999\"", StringComparison.Ordinal) < 0 ||
                    cloudSaleTerms.IndexOf("\"DivisionUnit\":\"1\"", StringComparison.Ordinal) < 0 ||
                    cloudSaleTerms.IndexOf("\"DivisionPrice\":\"1000\"", StringComparison.Ordinal) < 0 ||
                    normalizedMarketplaceScope.GameName != "아이온2" ||
                    normalizedMarketplaceScope.GameCode != "5799" ||
                    normalizedMarketplaceScope.TradeCategory != "etc" ||
                    AccountMarketplaceScopeStore.BuildKey(normalizedMarketplaceScope) != "5799|아이온2|etc")
                {
                    Console.Error.WriteLine("Product cloud settings synchronization failed.");
                    return 38;
                }

                // Reached only when every section has passed. This is the single success path and
                // the only one that writes to standard output.
                Console.WriteLine("SELF-TEST OK");
                return 0;
            }
            catch (Exception exception)
            {
                // The full exception text goes to standard error, and code 9 is reserved for any
                // throw from a helper, whatever section it happened in.
                Console.Error.WriteLine(exception);
                return 9;
            }
        }
    }
}
