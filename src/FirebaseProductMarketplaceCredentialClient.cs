namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductMarketplaceCredentialClient
    {
    }
}
