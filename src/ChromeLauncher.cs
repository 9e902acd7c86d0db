using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Starts, or finds already running, the Chrome of one account: its own profile folder and its
    /// own remote-debugging port on 127.0.0.1. Only processes started here are tracked and ended
    /// here. A background browser is a normal window started off-screen, so the engine can show
    /// it again over DevTools.
    /// </summary>
    internal static class ChromeLauncher
    {
        internal const string ProtonVpnExtensionId = "jplgfhpmjnbigmhklmmbgecoobifkmpa";
        internal const string NordVpnExtensionId = "fjoaledfpmneenckfbpdfhkmimnjocfa";
        private static readonly object Sync = new object();
        private static readonly Dictionary<int, Process> TrackedProcesses = new Dictionary<int, Process>();
        private static readonly Dictionary<int, bool> PortBackgroundModes = new Dictionary<int, bool>();

        internal static string GetRemoteDebuggingLaunchArgument(int port)
        {
            return "--remote-debugging-address=127.0.0.1 --remote-debugging-port=" + port;
        }

        /// <summary>
        /// Extensions stay loaded only when the account uses a VPN extension.
        /// </summary>
        internal static string GetExtensionLaunchArgument(bool vpnEnabled)
        {
            return vpnEnabled ? "" : "--disable-extensions ";
        }

        /// <summary>
        /// The site is opened at start with or without VPN extensions; the engine checks the VPN
        /// before any work. A blank address opens about:blank.
        /// </summary>
        internal static string GetStartupUrl(string url, bool vpnEnabled)
        {
            return string.IsNullOrWhiteSpace(url) ? "about:blank" : url;
        }

        /// <summary>
        /// Which DevTools target the engine drives: a marketplace page 300, a blank page 200, any
        /// other page 100. Extension pages, DevTools and non-page targets are never used (-1).
        /// </summary>
        internal static int GetAutomationTargetPriority(string type, string url)
        {
            if (!string.Equals(type, "page", StringComparison.Ordinal)) return -1;
            string value = url ?? "";
            if (value.StartsWith("chrome-extension://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase))
                return -1;
            Uri uri;
            if (Uri.TryCreate(value, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                (string.Equals(uri.Host, "itemmania.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.EndsWith(".itemmania.com", StringComparison.OrdinalIgnoreCase)))
                return 300;
            if (string.Equals(value, "about:blank", StringComparison.OrdinalIgnoreCase)) return 200;
            return 100;
        }

        /// <summary>
        /// Only a ws:// address on the loopback host that names a DevTools page or browser is
        /// accepted, so a crafted target list cannot point the engine elsewhere.
        /// </summary>
        internal static bool IsSecureLocalDevToolsWebSocketUrl(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (!string.Equals(uri.Scheme, "ws", StringComparison.OrdinalIgnoreCase)) return false;
            if (!string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal) &&
                !string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
                return false;
            return uri.AbsolutePath.StartsWith("/devtools/page/", StringComparison.Ordinal) ||
                uri.AbsolutePath.StartsWith("/devtools/browser/", StringComparison.Ordinal);
        }

        internal static void SetPortBackgroundMode(int port, bool backgroundMode)
        {
            lock (Sync) PortBackgroundModes[port] = backgroundMode;
        }

        internal static bool IsPortBackgroundMode(int port)
        {
            bool backgroundMode;
            lock (Sync) return PortBackgroundModes.TryGetValue(port, out backgroundMode) && backgroundMode;
        }

        /// <summary>
        /// Where a shown browser window goes: 1280x900 centred in the primary screen's working
        /// area, shrunk to fit a smaller screen.
        /// </summary>
        internal static Rectangle GetVisibleWindowBounds()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            int width = Math.Min(1280, area.Width);
            int height = Math.Min(900, area.Height);
            return new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
        }

        internal static bool IsProtonVpnExtensionInstalled(string profileFolder)
        {
            return IsExtensionInstalled(profileFolder, ProtonVpnExtensionId);
        }

        internal static bool IsNordVpnExtensionInstalled(string profileFolder)
        {
            return IsExtensionInstalled(profileFolder, NordVpnExtensionId);
        }

        /// <summary>
        /// True when the profile already has the selected provider's extension. Installing it is
        /// left to the user in the account's own browser.
        /// </summary>
        internal static bool ConfigureVpnExtensionProvider(string profileFolder, string provider)
        {
            return VpnProviderSettings.IsNord(provider)
                ? IsNordVpnExtensionInstalled(profileFolder)
                : IsProtonVpnExtensionInstalled(profileFolder);
        }

        /// <summary>
        /// Chrome keeps an installed extension under Default\Extensions\{id}\{version} with its
        /// manifest.json.
        /// </summary>
        private static bool IsExtensionInstalled(string profileFolder, string extensionId)
        {
            if (string.IsNullOrWhiteSpace(profileFolder)) return false;
            string folder = Path.Combine(profileFolder, "Default", "Extensions", extensionId);
            try
            {
                if (!Directory.Exists(folder)) return false;
                foreach (string version in Directory.GetDirectories(folder))
                {
                    if (File.Exists(Path.Combine(version, "manifest.json"))) return true;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }

        /// <summary>
        /// The best automation page of a browser already listening on the port, or null when
        /// nothing answers there or it has no usable page.
        /// </summary>
        internal static ChromeConnection FindExisting(int port)
        {
            string json;
            try
            {
                json = Request(port, "/json/list", "GET", 2000);
            }
            catch (WebException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            int priority;
            return SelectTarget(json, out priority);
        }

        /// <summary>
        /// Returns the account's browser page, starting Chrome when nothing listens on the port. A
        /// browser that answers but has no page gets a new tab with the address.
        /// </summary>
        internal static async Task<ChromeConnection> OpenOrFindAsync(
            int port,
            string url,
            string profileFolder,
            bool backgroundMode,
            bool vpnEnabled,
            bool highPerformanceMode,
            CancellationToken token)
        {
            ChromeConnection existing = FindExisting(port);
            if (existing != null) return existing;

            string startupUrl = GetStartupUrl(url, vpnEnabled);
            Process process = null;
            if (await TryRequestAsync(port, "/json/version", "GET", token) != null)
            {
                await TryRequestAsync(port, "/json/new?" + startupUrl, "PUT", token);
            }
            else
            {
                string executable = FindChromeExecutable();
                if (executable == null)
                {
                    throw new FileNotFoundException("Chrome 브라우저를 찾을 수 없습니다. Chrome을 설치한 뒤 다시 시도해 주세요.");
                }
                Directory.CreateDirectory(profileFolder);
                string arguments = GetRemoteDebuggingLaunchArgument(port)
                    + " --user-data-dir=\"" + profileFolder.TrimEnd('\\', '/') + "\""
                    + " --no-first-run --no-default-browser-check "
                    + GetExtensionLaunchArgument(vpnEnabled)
                    + (backgroundMode ? "--window-position=-32000,-32000 --window-size=1280,900 " : "")
                    + (highPerformanceMode ? "--disable-background-timer-throttling --disable-backgrounding-occluded-windows --disable-renderer-backgrounding " : "")
                    + GetPlatformLaunchArguments()
                    + "\"" + startupUrl + "\"";
                // Nothing answers on the port, so a browser started here earlier is gone or hung.
                TerminateTrackedProcesses(port);
                process = Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false });
                lock (Sync) TrackedProcesses[port] = process;
            }
            SetPortBackgroundMode(port, backgroundMode);

            // A page of priority 200 or more is taken at once. A lower one (a VPN extension's own
            // welcome page) is taken only after 5 more seconds without a better one.
            DateTime deadline = DateTime.UtcNow.AddSeconds(45);
            DateTime firstFound = DateTime.MinValue;
            while (DateTime.UtcNow < deadline)
            {
                token.ThrowIfCancellationRequested();
                string json = await TryRequestAsync(port, "/json/list", "GET", token);
                int priority = -1;
                ChromeConnection connection = json == null ? null : SelectTarget(json, out priority);
                if (connection != null)
                {
                    if (firstFound == DateTime.MinValue) firstFound = DateTime.UtcNow;
                    if (priority >= 200 || DateTime.UtcNow - firstFound >= TimeSpan.FromSeconds(5)) return connection;
                }
                else if (json == null && process != null && process.HasExited)
                {
                    throw new InvalidOperationException("Chrome이 시작 직후 종료되었습니다. 같은 프로필을 쓰는 다른 Chrome 창을 닫고 다시 시도해 주세요.");
                }
                await Task.Delay(250, token);
            }
            throw new TimeoutException("Chrome 디버깅 연결을 준비하지 못했습니다.");
        }

        /// <summary>
        /// Asks the browser on the port to close and waits up to 10 seconds for it to stop
        /// answering. Nothing listening there counts as closed.
        /// </summary>
        internal static async Task CloseExistingAsync(int port, CancellationToken token)
        {
            string browserUrl = await GetBrowserWebSocketUrlAsync(port, token);
            if (browserUrl == null) return;
            using (var client = new CdpClient(browserUrl))
            {
                await client.ConnectAsync(token);
                await client.CloseBrowserAsync(token);
            }
            DateTime deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline && await TryRequestAsync(port, "/json/version", "GET", token) != null)
            {
                await Task.Delay(200, token);
            }
        }

        /// <summary>
        /// Ends the Chrome process started here for the port, if it still runs. Its child
        /// processes end with it.
        /// </summary>
        internal static void TerminateTrackedProcesses(int port)
        {
            Process process;
            lock (Sync)
            {
                if (!TrackedProcesses.TryGetValue(port, out process)) return;
                TrackedProcesses.Remove(port);
            }
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
                // 이미 종료된 프로세스
            }
            catch (System.ComponentModel.Win32Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Working set of every process of the browser on the port, as listed by
        /// SystemInfo.getProcessInfo. 0 when nothing answers.
        /// </summary>
        internal static async Task<long> GetWorkingSetBytesAsync(int port, CancellationToken token)
        {
            string browserUrl = await GetBrowserWebSocketUrlAsync(port, token);
            if (browserUrl == null) return 0L;
            var processIds = new List<int>();
            using (var client = new CdpClient(browserUrl))
            {
                await client.ConnectAsync(token);
                Dictionary<string, object> response = await client.SendCommandAsync("SystemInfo.getProcessInfo", new Dictionary<string, object>(), token);
                object result;
                object list;
                if (response.TryGetValue("result", out result) && result is Dictionary<string, object> &&
                    ((Dictionary<string, object>)result).TryGetValue("processInfo", out list) && list is IEnumerable)
                {
                    foreach (object item in (IEnumerable)list)
                    {
                        var info = item as Dictionary<string, object>;
                        object id;
                        if (info != null && info.TryGetValue("id", out id)) processIds.Add(Convert.ToInt32(id));
                    }
                }
            }
            long total = 0L;
            foreach (int processId in processIds)
            {
                try
                {
                    using (Process process = Process.GetProcessById(processId)) total += process.WorkingSet64;
                }
                catch (ArgumentException)
                {
                    // 목록을 읽은 뒤 끝난 프로세스
                }
                catch (InvalidOperationException)
                {
                }
            }
            return total;
        }

        private static async Task<string> GetBrowserWebSocketUrlAsync(int port, CancellationToken token)
        {
            string json = await TryRequestAsync(port, "/json/version", "GET", token);
            if (json == null) return null;
            var version = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object value;
            if (version == null || !version.TryGetValue("webSocketDebuggerUrl", out value)) return null;
            string url = Convert.ToString(value);
            return IsSecureLocalDevToolsWebSocketUrl(url) ? url : null;
        }

        private static ChromeConnection SelectTarget(string json, out int bestPriority)
        {
            bestPriority = -1;
            string bestUrl = null;
            var targets = new JavaScriptSerializer().DeserializeObject(json) as object[];
            if (targets == null) return null;
            foreach (object item in targets)
            {
                var target = item as Dictionary<string, object>;
                object type;
                object url;
                object webSocketUrl;
                if (target == null ||
                    !target.TryGetValue("type", out type) ||
                    !target.TryGetValue("webSocketDebuggerUrl", out webSocketUrl))
                    continue;
                target.TryGetValue("url", out url);
                int priority = GetAutomationTargetPriority(Convert.ToString(type), Convert.ToString(url));
                string candidate = Convert.ToString(webSocketUrl);
                if (priority > bestPriority && IsSecureLocalDevToolsWebSocketUrl(candidate))
                {
                    bestPriority = priority;
                    bestUrl = candidate;
                }
            }
            return bestUrl == null ? null : new ChromeConnection { WebSocketUrl = bestUrl };
        }

        private static async Task<string> TryRequestAsync(int port, string path, string method, CancellationToken token)
        {
            try
            {
                return await Task.Run(() => Request(port, path, method, 2000), token);
            }
            catch (WebException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// One HTTP call to the DevTools endpoint on 127.0.0.1, never through a proxy.
        /// </summary>
        private static string Request(int port, string path, string method, int timeoutMilliseconds)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + path);
            request.Method = method;
            request.Proxy = null;
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            if (method != "GET") request.ContentLength = 0;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static string FindChromeExecutable()
        {
            var candidates = new List<string>();
            foreach (Environment.SpecialFolder folder in new[]
                     {
                         Environment.SpecialFolder.ProgramFiles,
                         Environment.SpecialFolder.ProgramFilesX86,
                         Environment.SpecialFolder.LocalApplicationData
                     })
            {
                string root = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(root)) candidates.Add(Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe"));
            }
            candidates.Add("/usr/bin/google-chrome");
            candidates.Add("/usr/bin/google-chrome-stable");
            candidates.Add("/usr/bin/chromium");
            candidates.Add("/usr/bin/chromium-browser");
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Off Windows the browser runs on a closed network, so the calls home are turned off;
        /// as root Chromium starts only without its sandbox.
        /// </summary>
        private static string GetPlatformLaunchArguments()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return "";
            return "--disable-background-networking --disable-component-update --disable-sync "
                + (IsRunningAsRoot() ? "--no-sandbox " : "");
        }

        private static bool IsRunningAsRoot()
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/self/status"))
                {
                    // "Uid:\t0\t0\t0\t0" lists the real, effective, saved and file-system ids.
                    if (line.StartsWith("Uid:", StringComparison.Ordinal))
                    {
                        string[] ids = line.Substring(4).Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        return ids.Length > 1 && ids[1] == "0";
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return false;
        }
    }
}
