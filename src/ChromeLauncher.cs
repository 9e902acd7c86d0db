namespace ItemManiaAutoRelist
{
    internal static class ChromeLauncher
    {
    }
}
