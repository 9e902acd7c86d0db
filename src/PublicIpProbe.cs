/*
 * Finds the machine's public IPv4 address in two places: from the host process over HTTP, and
 * inside the ItemMania browser page through injected JavaScript, so the two results can be
 * compared. GetHostPublicIpAsync tries the endpoints one at a time, keeps the first valid answer
 * for five minutes in a shared, locked cache, and returns an empty string when every endpoint
 * fails. The script properties return expression strings that resolve to plain text. The caller
 * decodes that text with Parse, ParseIpv4, ParseLatencyMilliseconds and TryParseConnectionProbe,
 * and IsVpnAddress then compares the host and browser addresses.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal static class PublicIpProbe
    {
        /// <summary>
        /// Endpoints the host tries in this order. BrowserProbeScript carries its own copy of the
        /// same list, so a change here has to be repeated in that script.
        /// </summary>
        private static readonly string[] IpEndpoints = new[]
        {
            "https://api.ipify.org?format=json",
            "https://ipv4.icanhazip.com/",
            "https://v4.ident.me/"
        };
        /// <summary>
        /// Guards both cache fields together, so a reader never pairs a new address with an old
        /// timestamp or the reverse.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static string _cachedHostIp = "";
        /// <summary>
        /// MinValue makes the first freshness check fail, so the first call always goes to the
        /// network.
        /// </summary>
        private static DateTime _cachedHostIpUtc = DateTime.MinValue;

        internal static int EndpointCount
        {
            get { return IpEndpoints.Length; }
        }

        // These fixed read-only HTTPS endpoints return only the caller's public
        // address. The browser probe runs inside ItemMania so its egress can be
        // compared with the host egress. No game request, credential, account
        // identifier, or form data is supplied.
        internal static string BrowserProbeScript
        {
            get
            {
                return
                    "(async function () { " +
                    "var endpoints = ['https://api.ipify.org?format=json','https://ipv4.icanhazip.com/','https://v4.ident.me/']; " +
                    "function extractIpv4(text) { " +
                    "    var value = String(text || '').trim(); " +
                    "    try { var parsed = JSON.parse(value); if (parsed && parsed.ip) value = String(parsed.ip).trim(); } catch (error) { value = value.replace(/^['\\\"]|['\\\"]$/g, ''); } " +
                    "    var parts = value.split('.'); " +
                    "    if (parts.length !== 4) return ''; " +
                    "    for (var i = 0; i < parts.length; i++) { " +
                    "        if (!/^\\d{1,3}$/.test(parts[i]) || Number(parts[i]) > 255) return ''; " +
                    "        parts[i] = String(Number(parts[i])); " +
                    "    } " +
                    "    return parts.join('.'); " +
                    "} " +
                    "async function probe(endpoint) { " +
                    "    var controller = typeof AbortController === 'function' ? new AbortController() : null; " +
                    "    var timer = controller ? setTimeout(function () { controller.abort(); }, 4200) : null; " +
                    "    try { " +
                    "        var options = { cache: 'no-store', credentials: 'omit' }; " +
                    "        if (controller) options.signal = controller.signal; " +
                    "        var separator = endpoint.indexOf('?') >= 0 ? '&' : '?'; " +
                    "        var response = await fetch(endpoint + separator + '_=' + Date.now(), options); " +
                    "        return response.ok ? extractIpv4(await response.text()) : ''; " +
                    "    } catch (error) { return ''; } finally { if (timer) clearTimeout(timer); } " +
                    "} " +
                    "var primary = await probe(endpoints[0]); " +
                    "if (primary) return primary; " +
                    "return await new Promise(function (resolve) { " +
                    "    var finished = false; " +
                    "    var pending = endpoints.length - 1; " +
                    "    function complete(value) { " +
                    "        if (finished) return; " +
                    "        if (value) { finished = true; resolve(value); return; } " +
                    "        pending--; " +
                    "        if (pending <= 0) { finished = true; resolve(''); } " +
                    "    } " +
                    "    for (var i = 1; i < endpoints.length; i++) { probe(endpoints[i]).then(complete); } " +
                    "}); " +
                    "})()";
            }
        }

        internal static string BrowserConnectionProbeScript
        {
            get
            {
                // Resolves to "ip|milliseconds" measured over one ipify fetch, with the time
                // rounded and raised to at least 1. Any failure, non-OK status or abort resolves
                // to "|-1", which TryParseConnectionProbe rejects because the separator sits at
                // index 0.
                return
                    "(async function () { " +
                    "var controller = typeof AbortController === 'function' ? new AbortController() : null; " +
                    "var timer = controller ? setTimeout(function () { controller.abort(); }, 4200) : null; " +
                    "var started = performance.now(); " +
                    "try { " +
                    "    var options = { cache: 'no-store', credentials: 'omit' }; " +
                    "    if (controller) options.signal = controller.signal; " +
                    "    var response = await fetch('https://api.ipify.org?format=json&_connection=' + Date.now(), options); " +
                    "    if (!response.ok) return '|-1'; " +
                    "    var text = await response.text(); " +
                    "    var ip = ''; " +
                    "    try { var parsed = JSON.parse(text); ip = parsed && parsed.ip ? String(parsed.ip).trim() : ''; } catch (error) { ip = String(text || '').trim(); } " +
                    "    return ip + '|' + String(Math.max(1, Math.round(performance.now() - started))); " +
                    "} catch (error) { return '|-1'; } finally { if (timer) clearTimeout(timer); } " +
                    "})()";
            }
        }

        internal static string BrowserSameOriginLatencyProbeScript
        {
            get
            {
                // Times a favicon fetch against the page's own origin and resolves to the elapsed
                // milliseconds, or "-1" when the origin is not http(s) or the fetch throws or
                // aborts. A non-OK status still counts as a measured round trip, because the
                // status is never checked.
                return
                    "(async function () { " +
                    "var origin = String(location.origin || ''); " +
                    "if (!/^https?:\\/\\//i.test(origin)) return '-1'; " +
                    "var controller = typeof AbortController === 'function' ? new AbortController() : null; " +
                    "var timer = controller ? setTimeout(function () { controller.abort(); }, 4200) : null; " +
                    "var started = performance.now(); " +
                    "try { " +
                    "    var options = { cache: 'no-store', credentials: 'omit' }; " +
                    "    if (controller) options.signal = controller.signal; " +
                    "    await fetch(origin + '/favicon.ico?_latency=' + Date.now(), options); " +
                    "    return String(Math.max(1, Math.round(performance.now() - started))); " +
                    "} catch (error) { return '-1'; } finally { if (timer) clearTimeout(timer); } " +
                    "})()";
            }
        }

        /// <summary>
        /// Returns the cached address while it is under five minutes old. Otherwise it queries the
        /// endpoints in order and caches the first valid IPv4 address. It returns an empty string
        /// when all of them fail, and it throws only when the token is cancelled.
        /// </summary>
        internal static async Task<string> GetHostPublicIpAsync(CancellationToken token)
        {
            // The lock covers only the cache check, not the network calls, so two concurrent
            // callers with a stale cache may both query the endpoints, and the later one
            // overwrites the cache.
            lock (CacheLock)
            {
                if (!String.IsNullOrWhiteSpace(_cachedHostIp) &&
                    DateTime.UtcNow - _cachedHostIpUtc < TimeSpan.FromMinutes(5))
                {
                    return _cachedHostIp;
                }
            }

            foreach (string endpoint in IpEndpoints)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = System.Text.Encoding.UTF8;
                        client.Headers[HttpRequestHeader.UserAgent] = "ItemManiaAutoRelist/3.34";
                        Task<string> download = client.DownloadStringTaskAsync(new Uri(endpoint));
                        // Each endpoint gets 4.5 seconds. Because the delay is tied to the token,
                        // cancelling the token also ends the wait early.
                        Task timeout = Task.Delay(TimeSpan.FromSeconds(4.5), token);
                        if (await Task.WhenAny(download, timeout) != download)
                        {
                            // A timeout abandons this endpoint and moves to the next. The token
                            // check tells a real cancellation, which must propagate, apart from a
                            // simple slow response.
                            client.CancelAsync();
                            token.ThrowIfCancellationRequested();
                            continue;
                        }

                        // Any non-IPv4 answer, including an IPv6 one, counts as a failure, and the
                        // next endpoint is tried.
                        string candidate = ParseIpv4(await download);
                        if (String.IsNullOrWhiteSpace(candidate)) continue;
                        lock (CacheLock)
                        {
                            _cachedHostIp = candidate;
                            _cachedHostIpUtc = DateTime.UtcNow;
                        }
                        return candidate;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation reaches the caller instead of being absorbed
                    // by the catch-all below, which only skips a failing endpoint.
                    throw;
                }
                catch
                {
                }
            }

            return "";
        }

        /// <summary>
        /// Takes the ip member when the text is a JSON object that has one. Otherwise it uses the
        /// text with quotes and whitespace trimmed. It returns the address in canonical IPv4 or
        /// IPv6 form, or an empty string.
        /// </summary>
        internal static string Parse(string value)
        {
            string candidate = (value ?? "").Trim();
            if (candidate.Length == 0) return "";
            try
            {
                Dictionary<string, object> parsed = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(candidate);
                object ip;
                if (parsed != null && parsed.TryGetValue("ip", out ip))
                {
                    candidate = Convert.ToString(ip);
                }
            }
            catch
            {
                // Non-JSON replies, such as a bare address followed by a newline, arrive here and
                // are reduced to the address text.
                candidate = candidate.Trim(new[] { '"', '\'', ' ', '\r', '\n', '\t' });
            }

            IPAddress parsedAddress;
            // A JSON object without an ip member leaves the raw JSON as the candidate, which fails
            // to parse and yields an empty string.
            return IPAddress.TryParse(candidate, out parsedAddress)
                ? parsedAddress.ToString()
                : "";
        }

        internal static string ParseIpv4(string value)
        {
            IPAddress parsed;
            if (!IPAddress.TryParse(Parse(value), out parsed)) return "";
            if (parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return parsed.ToString();
            }
            if (parsed.IsIPv4MappedToIPv6)
            {
                return parsed.MapToIPv4().ToString();
            }
            return "";
        }

        /// <summary>
        /// True only when both addresses are known and differ. A blank side never counts as a VPN.
        /// </summary>
        internal static bool IsVpnAddress(string hostPublicIp, string browserPublicIp)
        {
            return !String.IsNullOrWhiteSpace(hostPublicIp) &&
                   !String.IsNullOrWhiteSpace(browserPublicIp) &&
                   !String.Equals(hostPublicIp, browserPublicIp, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts only whole numbers from 1 to 30000 and returns -1 for anything else, so the
        /// scripts' "-1" failure marker, "0" and "45000" all become -1.
        /// </summary>
        internal static int ParseLatencyMilliseconds(string value)
        {
            int parsed;
            return Int32.TryParse((value ?? "").Trim(), out parsed) && parsed >= 1 && parsed <= 30000
                ? parsed
                : -1;
        }

        internal static bool TryParseConnectionProbe(
            string value,
            out string publicIp,
            out int milliseconds)
        {
            publicIp = "";
            milliseconds = -1;
            string encoded = (value ?? "").Trim();
            int separator = encoded.LastIndexOf('|');
            // Rejects an empty address part (the "|-1" failure string) and a missing latency part
            // before either is parsed.
            if (separator <= 0 || separator >= encoded.Length - 1) return false;

            publicIp = ParseIpv4(encoded.Substring(0, separator));
            milliseconds = ParseLatencyMilliseconds(encoded.Substring(separator + 1));
            return !String.IsNullOrWhiteSpace(publicIp) && milliseconds > 0;
        }
    }
}
