/*
 * Data carriers passed between the listing, start-preflight and registration steps, each with a
 * few derived flags. Collections are created with their owner and exposed through getter-only
 * properties, so callers fill them rather than replace them.
 */
using System.Collections.Generic;

namespace ItemManiaAutoRelist
{
    sealed class MarketplaceListingReference
    {
        internal string ListingId { get; set; } = "";
        internal string ServerName { get; set; } = "";
        internal string DisplayName { get; set; } = "";
        internal ListingTemplate Template { get; set; }

        /// <summary>
        /// The new instance shares the string values, and Template is set to the result of its own
        /// Clone; a null template stays null.
        /// </summary>
        internal MarketplaceListingReference Clone()
        {
            return new MarketplaceListingReference
            {
                ListingId = ListingId,
                ServerName = ServerName,
                DisplayName = DisplayName,
                Template = Template == null ? null : Template.Clone()
            };
        }

        /// <summary>
        /// Falls back to ServerName when DisplayName is null, empty or whitespace.
        /// </summary>
        public override string ToString()
        {
            return !string.IsNullOrWhiteSpace(DisplayName)
                ? DisplayName
                : ServerName;
        }
    }

    sealed class MarketplaceStartPreflightResult
    {
        internal int CurrentListingCount { get; set; }
        internal int CurrentServerCount { get; set; }
        internal int RecoverableServerCount { get; set; }

        internal List<MarketplaceServerOption> MissingServers { get; } =
            new List<MarketplaceServerOption>();

        internal List<string> UnmatchedCurrentServers { get; } =
            new List<string>();

        internal List<MarketplaceListingReference> References { get; } =
            new List<MarketplaceListingReference>();

        internal List<SubmittedUnverifiedRegistration>
            SubmittedUnverifiedRegistrations { get; } =
            new List<SubmittedUnverifiedRegistration>();

        /// <summary>
        /// True when at least one listing exists now or at least one server can be recovered; the
        /// missing and unmatched lists do not affect it.
        /// </summary>
        internal bool HasRunnableListings
        {
            get { return CurrentListingCount > 0 || RecoverableServerCount > 0; }
        }
    }

    sealed class PreparedListingTemplateResult
    {
        internal bool Success { get; set; }
        internal string Message { get; set; } = "";
        internal ListingTemplate Template { get; set; }
    }

    sealed class SelectedServerRegistrationResult
    {
        internal List<string> RegisteredServers { get; } = new List<string>();
        internal List<string> FailedServers { get; } = new List<string>();
        internal List<string> SubmittedUnverifiedServers { get; } =
            new List<string>();
        internal string ErrorMessage { get; set; } = "";
        internal bool HasSubmittedUnverified
        {
            get { return SubmittedUnverifiedServers.Count != 0; }
        }
        /// <summary>
        /// Needs no failed servers and no submitted-unverified servers, so an empty
        /// RegisteredServers list with both other lists empty still counts as success.
        /// </summary>
        internal bool Success
        {
            get { return FailedServers.Count == 0 && !HasSubmittedUnverified; }
        }
    }

    sealed class RecoveryRegistrationCandidate
    {
        internal ListingTemplate Template { get; set; }
        internal MarketplaceServerOption Target { get; set; }
        internal string ErrorMessage { get; set; } = "";
        /// <summary>
        /// Depends only on Template and Target being set; ErrorMessage is not checked.
        /// </summary>
        internal bool Success
        {
            get { return Template != null && Target != null; }
        }
    }

    sealed class SubmittedUnverifiedRegistration
    {
        public string CatalogKey { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string DetectedAt { get; set; } = "";
        public string Reason { get; set; } = "";

        /// <summary>
        /// Replaces any null property with an empty string so later string operations need no null
        /// checks.
        /// </summary>
        internal void Normalize()
        {
            CatalogKey = CatalogKey ?? "";
            ServerName = ServerName ?? "";
            DetectedAt = DetectedAt ?? "";
            Reason = Reason ?? "";
        }

        /// <summary>
        /// MemberwiseClone copies the four string references, and because strings are immutable,
        /// setting a property on the copy leaves the original unchanged.
        /// </summary>
        internal SubmittedUnverifiedRegistration Clone()
        {
            return (SubmittedUnverifiedRegistration)MemberwiseClone();
        }
    }

    sealed class SubmittedUnverifiedRegistrationException : System.Exception
    {
        internal string CatalogKey { get; }
        internal string ServerName { get; }

        internal SubmittedUnverifiedRegistrationException(
            string catalogKey,
            string serverName,
            string message,
            System.Exception innerException = null)
            : base(message, innerException)
        {
            // A null key or server name is stored as an empty string; the message and inner
            // exception go to the base Exception.
            CatalogKey = catalogKey ?? "";
            ServerName = serverName ?? "";
        }
    }
}
