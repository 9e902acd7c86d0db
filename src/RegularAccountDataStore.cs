namespace ItemManiaAutoRelist
{
    internal static class RegularAccountDataStore
    {
    }
}
