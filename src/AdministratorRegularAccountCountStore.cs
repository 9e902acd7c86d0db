namespace ItemManiaAutoRelist
{
    internal static class AdministratorRegularAccountCountStore
    {
    }
}
