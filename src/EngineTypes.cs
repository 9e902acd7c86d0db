/*
 * Plain data carriers for listings, relist candidates, cleanup previews and results, and
 * product-registration checks. ListingItem and PageItems keep lowercase public properties, which
 * JavaScriptSerializer fills from JSON keys of the same name. Internal PascalCase accessors read
 * those raw values and substitute empty strings or fallback values when data is missing.
 * PageItems.FromJson turns one JSON string into a PageItems, and its Items accessor never returns
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ItemManiaAutoRelist
{
    internal sealed class Candidate
    {
        internal string Id;
        internal string Game;
        internal string GameCode;
        internal string Goods;
        internal string Name;
        internal string Title;
        internal string Server;
        internal int Page;
        internal bool ListingPageReady;
    }
    internal sealed class SecondaryListingCleanupEntry
    {
        internal string Id;
        internal string Server;
        internal string Name;
        internal int Page;
        internal bool Hidden;
    }

    internal sealed class SecondaryListingCleanupFailure
    {
        internal SecondaryListingCleanupEntry Entry;
        internal string Message;
    }

    internal sealed class SecondaryListingCleanupPreview
    {
        internal List<SecondaryListingCleanupEntry> Entries = new List<SecondaryListingCleanupEntry>();
    }

    /// <summary>
    /// DeletedCount tallies the entries removed, and FailedEntries keeps one record per entry that
    /// could not be removed, paired with its message.
    /// </summary>
    internal sealed class SecondaryListingCleanupResult
    {
        internal int DeletedCount;
        internal List<SecondaryListingCleanupFailure> FailedEntries = new List<SecondaryListingCleanupFailure>();
    }

    internal sealed class ListingItem
    {
        /// <summary>
        /// These lowercase public setters are the members JavaScriptSerializer maps by JSON key;
        /// the internal accessors below add the null handling.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string game { get; set; }
        public string gameCode { get; set; }
        public string goods { get; set; }
        public string title { get; set; }
        public string server { get; set; }
        public bool hidden { get; set; }
        public bool canRelist { get; set; }
        public bool premiumKnown { get; set; }
        public bool premium { get; set; }
        public string onclick { get; set; }
        public string titleHref { get; set; }

        internal string Id { get { return id ?? ""; } }
        internal string Title { get { return title ?? ""; } }
        internal string Game { get { return game ?? ""; } }
        internal string GameCode { get { return gameCode ?? ""; } }
        /// <summary>
        /// Goods is normalized through MarketplaceTradeCategory, while HasKnownGoods tests the raw,
        /// un-normalized value.
        /// </summary>
        internal string Goods { get { return MarketplaceTradeCategory.Normalize(goods); } }
        internal bool HasKnownGoods { get { return MarketplaceTradeCategory.IsKnownRaw(goods); } }
        /// <summary>
        /// Name falls back to Id and Server falls back to Name, so a listing with id "123", a blank
        /// name and a null server reports "123" for both.
        /// </summary>
        internal string Name { get { return string.IsNullOrWhiteSpace(name) ? Id : name; } }
        internal string Server { get { return string.IsNullOrWhiteSpace(server) ? Name : server; } }
        internal bool Hidden { get { return hidden; } }
        internal bool CanRelist { get { return canRelist; } }
        internal bool PremiumKnown { get { return premiumKnown; } }
        internal bool Premium { get { return premium; } }
    }

    internal sealed class ProductRegistrationPageSnapshot
    {
        public string path { get; set; }
        public string text { get; set; }
    }

    internal sealed class ProductRegistrationVerificationSnapshot
    {
        public string gameCode { get; set; }
        public string serverCode { get; set; }
        public string serverText { get; set; }
        public string goods { get; set; }
    }

    internal sealed class ProductRegistrationContentExpectation
    {
        /// <summary>
        /// Every string starts as empty rather than null, so an expectation nobody set reads as "".
        /// </summary>
        public string ListingId { get; set; } = "";
        public string GameCode { get; set; } = "";
        public string ServerCode { get; set; } = "";
        public string ServerText { get; set; } = "";
        public string UserGoods { get; set; } = "";
        public string GoodsType { get; set; } = "";
        public string GamemoneyUnit { get; set; } = "";
        public string Quantity { get; set; } = "";
        public string Price { get; set; } = "";
        public string QuantityMin { get; set; } = "";
        public string QuantityMax { get; set; } = "";
        public string DivisionUnit { get; set; } = "";
        public string DivisionPrice { get; set; } = "";
        public string DiscountQuantity { get; set; } = "";
        public string DiscountQuantityCount { get; set; } = "";
        public string DiscountPrice { get; set; } = "";
        public string CharacterName { get; set; } = "";
        public string UserTitle { get; set; } = "";
        public string BodyText { get; set; } = "";
        public bool DiscountUse { get; set; }
        public bool FixedTitle { get; set; }
        public bool RequireImage { get; set; }
        public bool AllowPendingImage { get; set; }
        public bool AllowStoredImageLayoutNormalization { get; set; }
        public bool ValidateServerText { get; set; }
    }

    internal sealed class PageItems
    {
        public bool loggedIn { get; set; }
        public List<ListingItem> items { get; set; }
        /// <summary>
        /// JavaScriptSerializer maps only public members, so this internal value stays 0 after
        /// FromJson.
        /// </summary>
        internal int RawItemCount { get; set; }
        internal bool LoggedIn { get { return loggedIn; } }
        internal int ActiveSaleCount { get { return activeSaleCount; } }
        /// <summary>
        /// A null items list yields a new empty list on each read, so adding to the returned list
        /// does not store anything on this object.
        /// </summary>
        internal List<ListingItem> Items { get { return items ?? new List<ListingItem>(); } }
        /// <summary>
        /// Starts at -1 so that a payload without activeSaleCount can be told apart from a real
        /// count of zero.
        /// </summary>
        public int activeSaleCount { get; set; } = -1;

        internal static PageItems FromJson(string json)
        {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Deserializing the JSON literal null gives null, and this falls back to a default
            // instance with loggedIn false and activeSaleCount -1.
            return serializer.Deserialize<PageItems>(json) ?? new PageItems();
        }
    }

}
