/*
 * Defines the catalog shapes read with JavaScriptSerializer and the option objects that represent
 * game, server and channel choices. The response and entry classes are plain property bags whose
 * property names, including the lowercase list names and the short ones, serve as the JSON keys.
 * MarketplaceServerOption combines a server, its channels and the chosen channel. From these it
 * derives the server code to use, its display texts and a catalog key. Each code comparison goes
 * through AccountMarketplaceScopeStore.NormalizeGameCode, so only digits matter.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class MarketplaceGameCatalogResponse
    {
        /// <summary>
        /// Property names double as JSON keys, so renaming one stops that field from being filled.
        /// </summary>
        public List<MarketplaceGameCatalogEntry> gamelist { get; set; }
        public List<MarketplaceServerCatalogEntry> serverlist { get; set; }
    }

    internal sealed class MarketplaceGameCatalogEntry
    {
        public string C { get; set; }
        public string N { get; set; }
    }

    internal sealed class MarketplaceServerCatalogEntry
    {
        public string GC { get; set; }
        public string C { get; set; }
        public string N { get; set; }
        public string BG { get; set; }
        public string M { get; set; }
        public List<MarketplaceServerChannelCatalogEntry> CH { get; set; }
    }

    internal sealed class MarketplaceServerChannelCatalogEntry
    {
        public string C { get; set; }
        public string N { get; set; }
    }

    internal sealed class MarketplaceServerChannelOption
    {
        internal string Code { get; set; }
        internal string Name { get; set; }

        public MarketplaceServerChannelOption()
        {
            Code = "";
            Name = "";
        }

        internal MarketplaceServerChannelOption Clone()
        {
            return new MarketplaceServerChannelOption
            {
                Code = Code,
                Name = Name
            };
        }

        public override string ToString()
        {
            return Name;
        }
    }

    internal sealed class MarketplaceServerOption
    {
        internal string GameCode { get; set; }
        internal string ServerCode { get; set; }
        internal string Name { get; set; }
        internal string Unit { get; set; }
        internal int SortOrder { get; set; }
        internal int ChannelSortOrder { get; set; }
        internal List<MarketplaceServerChannelOption> Channels { get; set; }
        internal string SelectedChannelCode { get; set; }
        internal string SelectedChannelName { get; set; }

        public MarketplaceServerOption()
        {
            GameCode = "";
            ServerCode = "";
            Name = "";
            Unit = "";
            // Channels starts as an empty list, but callers can set it to null, which the members
            // below check for.
            Channels = new List<MarketplaceServerChannelOption>();
            SelectedChannelCode = "";
            SelectedChannelName = "";
        }

        internal bool RequiresChannelSelection
        {
            get
            {
                // True only when channels exist and none is chosen; a server without channels
                // never needs a choice.
                return Channels != null &&
                       Channels.Count > 0 &&
                       string.IsNullOrWhiteSpace(SelectedChannelCode);
            }
        }

        internal string EffectiveServerCode
        {
            get
            {
                // The chosen channel code comes first, then a sole channel's code, then
                // ServerCode. ServerCode "12" with one channel "34" and no choice gives "34"; with
                // two channels and no choice it gives "12".
                if (!string.IsNullOrWhiteSpace(SelectedChannelCode))
                {
                    return AccountMarketplaceScopeStore.NormalizeGameCode(SelectedChannelCode);
                }

                if (Channels != null && Channels.Count == 1)
                {
                    return AccountMarketplaceScopeStore.NormalizeGameCode(Channels[0].Code);
                }

                return AccountMarketplaceScopeStore.NormalizeGameCode(ServerCode);
            }
        }

        internal string DisplayName
        {
            get
            {
                // Name "A" and channel "B" give "A > B" here, but "A B" from ExpectedDisplayName.
                return string.IsNullOrWhiteSpace(SelectedChannelName)
                    ? Name
                    : Name + " > " + SelectedChannelName;
            }
        }

        internal string SubmissionServerText
        {
            get
            {
                // This is the server name alone, even when a channel is chosen.
                return Name;
            }
        }

        internal string ExpectedDisplayName
        {
            get
            {
                return string.IsNullOrWhiteSpace(SelectedChannelName)
                    ? Name
                    : Name + " " + SelectedChannelName;
            }
        }

        internal string CatalogKey
        {
            get
            {
                // Game code and effective server code joined by "|", such as "5|34" for game "5"
                // and channel "34".
                return AccountMarketplaceScopeStore.NormalizeGameCode(GameCode) + "|" +
                       EffectiveServerCode;
            }
        }

        internal bool ContainsServerCode(string code)
        {
            string normalized = AccountMarketplaceScopeStore.NormalizeGameCode(code);
            // Input is reduced to digits first, so text without digits, such as "abc", never
            // matches.
            if (normalized.Length == 0) return false;
            if (string.Equals(
                    AccountMarketplaceScopeStore.NormalizeGameCode(ServerCode),
                    normalized,
                    System.StringComparison.Ordinal))
            {
                return true;
            }

            // Any channel's code matches, not only the chosen channel's.
            if (Channels != null)
            {
                for (int index = 0; index < Channels.Count; index++)
                {
                    if (string.Equals(
                            AccountMarketplaceScopeStore.NormalizeGameCode(Channels[index].Code),
                            normalized,
                            System.StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        internal MarketplaceServerOption Clone()
        {
            MarketplaceServerOption clone = new MarketplaceServerOption
            {
                GameCode = GameCode,
                ServerCode = ServerCode,
                Name = Name,
                SortOrder = SortOrder,
                ChannelSortOrder = ChannelSortOrder,
                Unit = Unit,
                SelectedChannelCode = SelectedChannelCode,
                SelectedChannelName = SelectedChannelName
            };
            // Each channel is cloned, so editing the copy's list leaves this option's channels
            // alone; a null Channels leaves the clone with the empty list its constructor made.
            if (Channels != null)
            {
                for (int index = 0; index < Channels.Count; index++)
                {
                    clone.Channels.Add(Channels[index].Clone());
                }
            }

            return clone;
        }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
