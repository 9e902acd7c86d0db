namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The game and trade category an account sells under, as AccountMarketplaceScopeStore keeps
    /// them. A new marketplace login starts from the default selection, because the previous
    /// login's game may not apply to it.
    /// </summary>
    internal static class AccountMarketplaceSelectionStore
    {
        internal static void ClearAccount(int accountIndex)
        {
            AccountMarketplaceScopeStore.Save(accountIndex, AccountMarketplaceScopeStore.CreateDefault());
        }
    }
}
