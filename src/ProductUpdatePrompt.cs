namespace ItemManiaAutoRelist
{
    internal static class ProductUpdatePrompt
    {
    }
}
