namespace ItemManiaAutoRelist
{
    internal static class ProductUpdateInstaller
    {
    }
}
