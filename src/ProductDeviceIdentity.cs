namespace ItemManiaAutoRelist
{
    internal static class ProductDeviceIdentity
    {
    }
}
