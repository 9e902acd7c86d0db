namespace ItemManiaAutoRelist
{
    /// <summary>
    /// What the purchase dialog sells: a new licence, more accounts on the current licence, or
    /// more days on it.
    /// </summary>
    internal enum ProductPurchaseMode
    {
        NewLicense,
        AccountUpgrade,
        Renewal
    }
}
