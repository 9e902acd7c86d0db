using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ItemManiaAutoRelist.Tests
{
    public class ChromeTests
    {
        private const ulong GiB = 1024UL * 1024UL * 1024UL;

        [Fact]
        public async Task LauncherStartsAccountBrowserAndCdpClientEvaluatesInIt()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var config = new AccountConfig
            {
                DebugPort = port,
                ChromeProfileFolder = Path.Combine(Path.GetTempPath(), "imar-chrome-" + Guid.NewGuid().ToString("N")),
                BackgroundMode = true
            };
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90)))
            {
                try
                {
                    ChromeConnection connection = await ChromeLauncher.OpenOrFindAsync(
                        config.DebugPort,
                        "about:blank",
                        config.ChromeProfileFolder,
                        config.BackgroundMode,
                        config.VpnEnabled,
                        config.HighPerformanceMode,
                        timeout.Token);
                    using (var client = new CdpClient(connection.WebSocketUrl))
                    {
                        await client.ConnectAsync(timeout.Token);
                        Assert.Equal("42", await client.EvaluateStringAsync("String(6 * 7)", timeout.Token));
                    }

                    // The running browser is found again instead of a second one being started.
                    ChromeConnection again = await ChromeLauncher.OpenOrFindAsync(
                        config.DebugPort, "about:blank", config.ChromeProfileFolder, true, false, false, timeout.Token);
                    Assert.Equal(connection.WebSocketUrl, again.WebSocketUrl);

                    await ChromeLauncher.CloseExistingAsync(config.DebugPort, timeout.Token);
                    Assert.Null(ChromeLauncher.FindExisting(config.DebugPort));
                }
                finally
                {
                    ChromeLauncher.TerminateTrackedProcesses(config.DebugPort);
                    try
                    {
                        Directory.Delete(config.ChromeProfileFolder, true);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        [Fact]
        public void MemoryRestartThresholdsStepUpAtSixteenAndThirtyTwoGiB()
        {
            ulong below16 = 16UL * GiB - 1UL;
            Assert.Equal(1600L * 1024L * 1024L, BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(below16));
            Assert.Equal(1800L * 1024L * 1024L, BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(16UL * GiB));
            Assert.Equal(2000L * 1024L * 1024L, BrowserMemoryRestartPolicy.CalculatePerAccountThreshold(64UL * GiB));
            Assert.Equal((long)(below16 * 60UL / 100UL), BrowserMemoryRestartPolicy.CalculateCombinedThreshold(below16));
            Assert.Equal((long)(16UL * GiB * 55UL / 100UL), BrowserMemoryRestartPolicy.CalculateCombinedThreshold(16UL * GiB));
            Assert.Equal(32UL * GiB / 2UL, (ulong)BrowserMemoryRestartPolicy.CalculateCombinedThreshold(32UL * GiB));
            Assert.Equal(16UL * GiB * 15UL / 100UL, BrowserMemoryRestartPolicy.CalculateLowAvailableThreshold(16UL * GiB));
        }

        [Fact]
        public void AutoPremiumCheckIsDueTwoMinutesAfterTheLastOneUnlessOffOrBusy()
        {
            var last = new DateTime(2026, 7, 29, 0, 0, 0, DateTimeKind.Utc);
            DateTime next = AutoPremiumCheckPolicy.CalculateNextCheckUtc(last);
            Assert.False(AutoPremiumCheckPolicy.IsDue(true, false, next.AddTicks(-1), next));
            Assert.True(AutoPremiumCheckPolicy.IsDue(true, false, next, next));
            Assert.False(AutoPremiumCheckPolicy.IsDue(false, false, next, next));
            Assert.False(AutoPremiumCheckPolicy.IsDue(true, true, next, next));
        }

        [Fact]
        public void StatusSignatureChangesWithStatusAndCloneIsIndependent()
        {
            var status = new EngineStatus();
            status.ServerCounts.Add(new ServerCounter { Game = "아이온2", Server = "테스트(마족)", Count = 1, ExpectedPerHour = 10 });
            string signature = status.CreateSignature();
            EngineStatus copy = status.Clone();
            copy.ServerCounts[0].Count = 2;
            Assert.Equal(signature, status.CreateSignature());
            Assert.NotEqual(signature, copy.CreateSignature());

            status.NextRunUtcTicks = 1L;
            Assert.NotEqual(signature, status.CreateSignature());
        }
    }
}
