using System;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Decides whether the running program announces a published release. Each version is
    /// announced once: a release equal to the last announced version stays silent.
    /// </summary>
    internal static class ProductUpdateNotificationPolicy
    {
        internal static bool ShouldNotify(ProductReleaseInfo release, string lastNotifiedVersion)
        {
            if (release == null || !release.IsUpdateAvailable)
            {
                return false;
            }
            Version latest;
            Version lastNotified;
            if (!ProductApplicationVersion.TryParse(release.LatestVersion, out latest))
            {
                return false;
            }
            // "1.41" and "v1.41.0.0" are the same version, so both are compared as versions.
            return !ProductApplicationVersion.TryParse(lastNotifiedVersion, out lastNotified) ||
                ProductApplicationVersion.Compare(latest, lastNotified) != 0;
        }
    }
}
