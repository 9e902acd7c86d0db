namespace ItemManiaAutoRelist
{
    internal static class ProductUpdateNotificationPolicy
    {
    }
}
