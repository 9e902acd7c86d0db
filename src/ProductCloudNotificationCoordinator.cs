using System;

namespace ItemManiaAutoRelist
{
    internal sealed class ProductCloudNotificationCoordinator : IDisposable
    {
        public void Dispose()
        {
        }
    }

    internal sealed class ProductCloudNotificationMetadata
    {
    }
}
