/*
 * Builds the game and server choices for the marketplace from one JSON catalog fetched over HTTP.
 * Both load methods download and deserialize the whole catalog on every call, then keep entries
 * whose normalized name and code are non-empty, remove duplicates and sort the rest. Servers are
 * filtered by game code and expanded into one option per channel when channels exist. Network and
 * parse errors are not caught here, so they reach the caller as a faulted task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    static class MarketplaceGameCatalog
    {
        /// <summary>
        /// Both loaders read from this fixed catalog address.
        /// </summary>
        const string CatalogUrl =
            "https://www.itemmania.com/_json/gameserverlist.json";

        internal static async Task<List<MarketplaceGameOption>> LoadAsync()
        {
            var response = await DownloadAsync().ConfigureAwait(false);
            var options = new List<MarketplaceGameOption>();
            if (response != null && response.gamelist != null)
            {
                foreach (var game in response.gamelist)
                {
                    // The name is normalized from N and the code from C; a null entry yields empty
                    // values and is skipped.
                    var name = AccountMarketplaceScopeStore.NormalizeGameName(
                        game == null ? null : game.N);
                    var code = AccountMarketplaceScopeStore.NormalizeGameCode(
                        game == null ? null : game.C);
                    if (name.Length > 0 && code.Length > 0)
                    {
                        options.Add(new MarketplaceGameOption
                        {
                            Code = code,
                            Name = name
                        });
                    }
                }
            }
            // Duplicates are matched on code and name together, ignoring case, and the first
            // occurrence wins; the result is ordered by name in the current culture.
            return options
                .GroupBy(option => option.Code + "|" + option.Name,
                    StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(option => option.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        internal static async Task<List<MarketplaceServerOption>>
            LoadServersAsync(string gameCode)
        {
            var normalizedGameCode =
                AccountMarketplaceScopeStore.NormalizeGameCode(gameCode);
            // An empty normalized game code returns an empty list without any download.
            if (normalizedGameCode.Length == 0)
            {
                return new List<MarketplaceServerOption>();
            }

            var response = await DownloadAsync().ConfigureAwait(false);
            var options = new List<MarketplaceServerOption>();
            if (response != null && response.serverlist != null)
            {
                foreach (var server in response.serverlist)
                {
                    // Servers whose game code, normalized from GC, differs ordinally from the
                    // requested one are skipped.
                    if (!string.Equals(
                        AccountMarketplaceScopeStore.NormalizeGameCode(
                            server == null ? null : server.GC),
                        normalizedGameCode,
                        StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var code = AccountMarketplaceScopeStore.NormalizeGameCode(
                        server == null ? null : server.C);
                    var name = NormalizeServerName(server == null ? null : server.N);
                    if (code.Length == 0 || name.Length == 0)
                    {
                        continue;
                    }

                    // When BG is missing or not an integer, TryParse leaves sortOrder at 0.
                    int sortOrder;
                    int.TryParse(
                        server == null ? null : server.BG,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out sortOrder);
                    var baseOption = new MarketplaceServerOption
                    {
                        GameCode = normalizedGameCode,
                        ServerCode = code,
                        Name = name,
                        SortOrder = sortOrder,
                        Unit = (server == null ? null : server.M ?? "").Trim()
                    };

                    if (server != null && server.CH != null)
                    {
                        for (var channelIndex = 0;
                            channelIndex < server.CH.Count;
                            channelIndex++)
                        {
                            var channel = server.CH[channelIndex];
                            var channelCode =
                                AccountMarketplaceScopeStore.NormalizeGameCode(
                                    channel == null ? null : channel.C);
                            var channelName =
                                NormalizeServerName(
                                    channel == null ? null : channel.N);
                            // A channel is skipped when its code or name is empty or its code was
                            // already added for this server, so the first occurrence of a code
                            // keeps its name.
                            if (channelCode.Length == 0 ||
                                channelName.Length == 0 ||
                                baseOption.Channels.Any(existing =>
                                    string.Equals(
                                        existing.Code,
                                        channelCode,
                                        StringComparison.Ordinal)))
                            {
                                continue;
                            }
                            baseOption.Channels.Add(
                                new MarketplaceServerChannelOption
                                {
                                    Code = channelCode,
                                    Name = channelName
                                });
                        }
                    }

                    // A server without usable channels becomes a single option as it is.
                    if (baseOption.Channels.Count == 0)
                    {
                        options.Add(baseOption);
                        continue;
                    }

                    // Otherwise the base option itself is not added; each channel gets a clone
                    // carrying that channel's code, name and position. A server with channels X
                    // and Y yields two options with ChannelSortOrder 0 and 1.
                    for (var channelIndex = 0;
                        channelIndex < baseOption.Channels.Count;
                        channelIndex++)
                    {
                        var splitOption = baseOption.Clone();
                        splitOption.ChannelSortOrder = channelIndex;
                        splitOption.SelectedChannelCode =
                            baseOption.Channels[channelIndex].Code;
                        splitOption.SelectedChannelName =
                            baseOption.Channels[channelIndex].Name;
                        options.Add(splitOption);
                    }
                }
            }

            // Options sharing a CatalogKey collapse to the first one seen, then sort by BG order,
            // then channel position, then name.
            return options
                .GroupBy(option => option.CatalogKey, StringComparer.Ordinal)
                .Select(group => group.First())
                .OrderBy(option => option.SortOrder)
                .ThenBy(option => option.ChannelSortOrder)
                .ThenBy(option => option.Name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Each call creates a fresh WebClient that decodes as UTF-8 and sends a fixed User-Agent
        /// header, and disposes it afterwards.
        /// </summary>
        async static Task<MarketplaceGameCatalogResponse> DownloadAsync()
        {
            using (var client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.UserAgent] =
                    "ItemManiaAutoRelist/1.40";
                var json = await client.DownloadStringTaskAsync(
                    new Uri(CatalogUrl)).ConfigureAwait(false);
                var serializer = new JavaScriptSerializer();
                // 16,777,216 characters is above JavaScriptSerializer's default limit, so a large
                // catalog deserializes instead of throwing.
                serializer.MaxJsonLength = 16777216;
                return serializer.Deserialize<MarketplaceGameCatalogResponse>(json);
            }
        }

        /// <summary>
        /// Null becomes empty, whitespace runs collapse to one space and the ends are trimmed; "
        /// Server   1 " gives "Server 1".
        /// </summary>
        internal static string NormalizeServerName(string value)
        {
            return Regex.Replace(
                value ?? "",
                @"\s+",
                " ",
                RegexOptions.CultureInvariant).Trim();
        }
    }
}
