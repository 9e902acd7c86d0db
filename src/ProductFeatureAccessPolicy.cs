namespace ItemManiaAutoRelist
{
    internal static class ProductFeatureAccessPolicy
    {
    }
}
