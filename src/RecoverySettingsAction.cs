namespace ItemManiaAutoRelist
{
    internal enum RecoverySettingsAction
    {
        /// <summary>
        /// None is the first member, so a default value of this type means no action.
        /// </summary>
        None,
        ReplaceBodyImages,
        CheckTitlesAndCharacters,
        ReplaceAllProductDetails,
        CleanUpSecondaryListings,
        ConfigureLogin,
        DeleteAccount,
        OpenOtherListingReview
    }
}
