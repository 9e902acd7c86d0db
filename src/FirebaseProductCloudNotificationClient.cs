namespace ItemManiaAutoRelist
{
    internal sealed class FirebaseProductCloudNotificationClient
    {
    }
}
