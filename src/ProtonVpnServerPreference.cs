/*
 * Builds JavaScript snippets that run inside a VPN extension's popup page. They search for Korean
 * servers, read the connected server's name, and click the least-loaded Korean server that is not
 * excluded. On the C# side, excluded names are normalized to the KR#n form, deduplicated
 * case-insensitively, and embedded as Base64-encoded UTF-8, so the names cannot disturb the script
 * text. The selection script answers with a pipe-separated string, which TryParseSelectionResult
 * splits and URI-decodes. All scripts treat a node as Korean when it has country code KR, contains
 * Korea, South Korea, Seoul or their Korean spellings, or starts with a name like "KR #12".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ItemManiaAutoRelist
{
    internal static class ProtonVpnServerPreference
    {
        /// <summary>
        /// Address of the extension popup page whose document these scripts query.
        /// </summary>
        internal const string PopupUrl = "chrome-extension://jplgfhpmjnbigmhklmmbgecoobifkmpa/popup.html";

        /// <summary>
        /// Evaluates to true if any matching list node is Korean; whitespace in node text is
        /// collapsed before the patterns are tested.
        /// </summary>
        internal const string HasKoreanServerMarkerScript = "(function () {\n    var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));\n    return nodes.some(function (node) {\n        var code = String(node.getAttribute('data-country-code') || '').toUpperCase();\n        var text = String(node.textContent || '').replace(/\\s+/g, ' ').trim();\n        return code === 'KR' || /(^|\\s)(south\\s+)?korea($|\\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\\s*#\\s*\\d+/i.test(text);\n    });\n})()";

        /// <summary>
        /// Returns "not-logged-in" or "missing-search" when the logged-in view or the search box is
        /// absent. Otherwise it types Korea, South Korea and Seoul in turn, setting the value
        /// through the native HTMLInputElement setter and firing input and change events so
        /// listeners on the field react. After each term it polls four times at 150 ms, up to 600
        /// ms per term, and returns "searching|term" for the first term that reveals a Korean
        /// marker, or the last term if none does.
        /// </summary>
        internal const string PrepareKoreanServerSearchScript = "(async function () {\n    var loggedView = document.querySelector('#logged-view, .logged-view, [data-testid*=logged], #menu, [class*=connection-status]');\n    if (!loggedView) return 'not-logged-in';\n    var input = document.querySelector('#search-input, input[type=search], input[placeholder*=Search], input[placeholder*=search], input[placeholder*=server], input[placeholder*=Server]');\n    if (!input) return 'missing-search';\n    var terms = ['Korea', 'South Korea', 'Seoul'];\n    function hasKoreanMarker() {\n        var nodes = Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name, [data-country-code], [class*=country] [class*=name], [class*=server] [class*=name]'));\n        return nodes.some(function (node) {\n            var code = String(node.getAttribute('data-country-code') || '').toUpperCase();\n            var text = String(node.textContent || '').replace(/\\s+/g, ' ').trim();\n            return code === 'KR' || /(^|\\s)(south\\s+)?korea($|\\s)|한국|대한민국|seoul|서울/i.test(text) || /^KR\\s*#\\s*\\d+/i.test(text);\n        });\n    }\n    function search(term) {\n        input.focus();\n        var descriptor = Object.getOwnPropertyDescriptor(window.HTMLInputElement.prototype, 'value');\n        if (descriptor && descriptor.set) descriptor.set.call(input, term);\n        else input.value = term;\n        input.dispatchEvent(new Event('input', { bubbles: true }));\n        input.dispatchEvent(new Event('change', { bubbles: true }));\n    }\n    for (var i = 0; i < terms.length; i++) {\n        search(terms[i]);\n        for (var poll = 0; poll < 4; poll++) {\n            await new Promise(function (resolve) { setTimeout(resolve, 150); });\n            if (hasKoreanMarker()) return 'searching|' + terms[i];\n        }\n    }\n    return 'searching|' + terms[terms.length - 1];\n})()";

        /// <summary>
        /// Yields the trimmed server name only while a successful connection-status element is
        /// present, and an empty string otherwise.
        /// </summary>
        internal const string ReadCurrentServerScript = "(function () {\n    var status = document.querySelector('.connection-status.success');\n    if (!status) return '';\n    var name = status.querySelector('.current-server-name');\n    return name ? String(name.textContent || '').replace(/\\s+/g, ' ').trim() : '';\n})()";

        /// <summary>
        /// Embeds the excluded names into the selection script. Inputs that don't normalize to KR#n
        /// are dropped: "kr # 7" becomes "KR#7" and is kept, while "Japan" is discarded.
        /// </summary>
        internal static string BuildSelectKoreanServerScript(IList<string> excludedServers)
        {
            List<string> excluded = new List<string>();
            // The set ignores case, so "KR#3" and "kr#3" count once, and the first spelling seen
            // is the one kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null list leaves nothing excluded; the script then considers every Korean
            // candidate.
            if (excludedServers != null)
            {
                for (int index = 0; index < excludedServers.Count; index++)
                {
                    string name = NormalizeServerDisplayName(excludedServers[index]);
                    if (IsKnownServerDisplayName(name) && seen.Add(name))
                        excluded.Add(name);
                }
            }

            // Names are newline-joined and Base64-encoded so no quote or line break can end the
            // single-quoted JavaScript literal. The script reverses this with atob plus
            // decodeURIComponent(escape(...)) to restore the UTF-8 text.
            string excludedBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(String.Join("\n", excluded.ToArray())));
            // The script collects Korean rows from ".server" elements, falling back to
            // connect-option buttons only when none exist, and skips disabled, maintenance and
            // duplicate entries. It clicks unexpanded Korean group expanders and rescans every 150
            // ms for up to 20 rounds, stopping early once the same nonzero count appears on three
            // consecutive scans. Non-excluded rows are sorted by the first number in their load
            // label (9999 if absent), then by numeric-aware name, so KR#2 precedes KR#10. It
            // returns "no-servers|markers", "no-available|count", or "clicked|name|1|count|load".
            return "(async function () {\n    var excludedText = decodeURIComponent(escape(atob('" + excludedBase64 + "')));\n    var excluded = {};\n    excludedText.split(/\\r?\\n/).forEach(function (name) {\n        name = String(name || '').replace(/\\s+/g, '').toUpperCase();\n        if (name) excluded[name] = true;\n    });\n    var clickedExpanders = [];\n    function clean(value) {\n        return String(value || '').replace(/\\s+/g, ' ').trim();\n    }\n    function isKoreanText(value) {\n        var text = clean(value);\n        return /^KR\\s*#\\s*\\d+/i.test(text) || /(^|\\s)(south\\s+)?korea($|\\s)|한국|대한민국|seoul|서울/i.test(text);\n    }\n    function isKoreanMarker(node) {\n        if (!node) return false;\n        var code = clean(node.getAttribute('data-country-code')).toUpperCase();\n        return code === 'KR' || isKoreanText(node.textContent);\n    }\n    function koreanMarkers() {\n        return Array.prototype.slice.call(document.querySelectorAll('#servers [data-country-code], #servers .country-name, #servers .group-name, #servers .server-name')).filter(isKoreanMarker);\n    }\n    function candidateName(element) {\n        var node = element ? element.querySelector('.server-name[data-server-id], .server-name') : null;\n        return clean(node ? node.textContent : '');\n    }\n    function belongsToKorea(element) {\n        if (isKoreanText(candidateName(element))) return true;\n        var group = element ? element.closest('.servers-group[data-country-code], .country-block') : null;\n        if (!group) return false;\n        var marker = group.querySelector('[data-country-code], .country-name, .group-name');\n        return isKoreanMarker(marker);\n    }\n    function collectCandidates(selectors, rows, seen) {\n        selectors.forEach(function (selector) {\n            Array.prototype.slice.call(document.querySelectorAll(selector)).forEach(function (element) {\n                if (!element || element.disabled || element.closest('.in-maintenance')) return;\n                if (!element.querySelector('.server-name[data-server-id], .server-name')) return;\n                if (!belongsToKorea(element)) return;\n                var nameNode = element.querySelector('.server-name[data-server-id], .server-name');\n                var key = clean((nameNode && nameNode.getAttribute('data-server-id')) || element.getAttribute('data-id') || candidateName(element));\n                if (!key || seen[key]) return;\n                seen[key] = true;\n                rows.push(element);\n            });\n        });\n    }\n    function koreanRows() {\n        var rows = [];\n        var seen = {};\n        collectCandidates(['.server:not(.in-maintenance)'], rows, seen);\n        if (rows.length) return rows;\n        collectCandidates(['button.connect-option.connect-clickable', '.server-type button.connect-option:not([disabled])'], rows, seen);\n        return rows;\n    }\n    function candidateLoad(element) {\n        var row = element ? element.closest('.server, .server-type, .list-item-box') : null;\n        var loadNode = element ? element.querySelector('.load-block') : null;\n        if (!loadNode && row) loadNode = row.querySelector('.load-block');\n        var raw = loadNode ? clean(loadNode.getAttribute('aria-label') || loadNode.getAttribute('title') || loadNode.textContent) : '';\n        var match = raw.match(/\\d+(?:\\.\\d+)?/);\n        return match ? Number(match[0]) : 9999;\n    }\n    function clickKoreanExpanders() {\n        var markers = koreanMarkers();\n        var roots = [];\n        markers.forEach(function (marker) {\n            var root = marker.closest('.country-block') || marker.closest('.servers-group[data-country-code]') || marker.parentElement;\n            if (root && roots.indexOf(root) < 0) roots.push(root);\n        });\n        var clicked = false;\n        roots.forEach(function (root) {\n            Array.prototype.slice.call(root.querySelectorAll('.expand-button[data-expand], button[data-expand], [data-expand]')).forEach(function (button) {\n                if (clickedExpanders.indexOf(button) >= 0) return;\n                var targetId = String(button.getAttribute('data-expand') || '');\n                var target = targetId ? document.getElementById(targetId) : null;\n                var targetHasServers = !!(target && target.querySelector('.server:not(.in-maintenance), .server-name[data-server-id]'));\n                if (targetHasServers) return;\n                clickedExpanders.push(button);\n                if (button.scrollIntoView) button.scrollIntoView({ block: 'center' });\n                button.click();\n                clicked = true;\n            });\n        });\n        return clicked;\n    }\n    var previousCount = -1;\n    var stableCount = 0;\n    for (var attempt = 0; attempt < 20; attempt++) {\n        var rows = koreanRows();\n        if (rows.length > 0) {\n            stableCount = rows.length === previousCount ? stableCount + 1 : 0;\n            if (stableCount >= 2) break;\n        }\n        previousCount = rows.length;\n        clickKoreanExpanders();\n        await new Promise(function (resolve) { setTimeout(resolve, 150); });\n    }\n    var allCandidates = koreanRows();\n    if (!allCandidates.length) return 'no-servers|' + koreanMarkers().length;\n    var candidates = allCandidates.filter(function (candidate) {\n        var key = candidateName(candidate).replace(/\\s+/g, '').toUpperCase();\n        return key && !excluded[key];\n    });\n    if (!candidates.length) return 'no-available|' + allCandidates.length;\n    candidates.sort(function (left, right) {\n        var loadDifference = candidateLoad(left) - candidateLoad(right);\n        if (loadDifference !== 0) return loadDifference;\n        return candidateName(left).localeCompare(candidateName(right), undefined, { numeric: true, sensitivity: 'base' });\n    });\n    var selected = candidates[0];\n    var name = candidateName(selected) || 'KR#1';\n    var loadNode = selected.querySelector('.load-block') || (selected.closest('.server-type, .list-item-box') ? selected.closest('.server-type, .list-item-box').querySelector('.load-block') : null);\n    var load = loadNode ? String(loadNode.getAttribute('aria-label') || '') : '';\n    if (selected.scrollIntoView) selected.scrollIntoView({ block: 'center' });\n    selected.click();\n    return ['clicked', encodeURIComponent(name), 1, candidates.length, encodeURIComponent(load)].join('|');\n})()";
        }

        /// <summary>
        /// Only a "clicked" result with at least five fields and a positive rank and count is
        /// accepted. For example, "clicked|KR%232|1|4|50%25" yields KR#2, rank 1, 4 candidates and
        /// load "50%".
        /// </summary>
        internal static bool TryParseSelectionResult(string value, out string serverName, out int actualRank, out int candidateCount, out string load)
        {
            serverName = "";
            actualRank = 0;
            candidateCount = 0;
            load = "";
            // A null value becomes empty text, which splits into one part and fails the length
            // check.
            string[] parts = (value ?? "").Split('|');
            if (parts.Length < 5 || !String.Equals(parts[0], "clicked", StringComparison.Ordinal) ||
                !Int32.TryParse(parts[2], out actualRank) || !Int32.TryParse(parts[3], out candidateCount) ||
                actualRank <= 0 || candidateCount <= 0)
            {
                return false;
            }

            // If unescaping throws, the still-encoded field text is kept rather than failing the
            // whole parse.
            try
            {
                serverName = Uri.UnescapeDataString(parts[1] ?? "");
                load = Uri.UnescapeDataString(parts[4] ?? "");
            }
            catch
            {
                serverName = parts[1] ?? "";
                load = parts[4] ?? "";
            }

            // Even a well-formed result is rejected unless a non-blank server name remains after
            // decoding.
            return !String.IsNullOrWhiteSpace(serverName);
        }

        /// <summary>
        /// Collapses whitespace, then any "#" followed by digits rewrites the whole result to
        /// "KR#n". For example, " kr #  12 " gives "KR#12", and "JP#3" also gives "KR#3". Text with
        /// no "#n" is returned collapsed and trimmed.
        /// </summary>
        internal static string NormalizeServerDisplayName(string value)
        {
            string normalized = Regex.Replace(value ?? "", @"\s+", " ").Trim();
            Match match = Regex.Match(normalized, @"#\s*(\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
                return "KR#" + match.Groups[1].Value;
            return normalized;
        }

        /// <summary>
        /// Matching ignores case, so "kr#5" passes, but "KR# 5" fails;
        /// BuildSelectKoreanServerScript therefore normalizes names before calling this.
        /// </summary>
        internal static bool IsKnownServerDisplayName(string value)
        {
            return Regex.IsMatch(value ?? "", @"^KR#\d+$", RegexOptions.IgnoreCase);
        }
    }
}
