using System;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Schedule of the automatic premium boundary check: every 2 minutes while the feature is on
    /// and no premium registration is running.
    /// </summary>
    internal static class AutoPremiumCheckPolicy
    {
        internal static readonly TimeSpan Interval = TimeSpan.FromSeconds(120);

        internal static DateTime CalculateNextCheckUtc(DateTime lastCheckUtc)
        {
            return lastCheckUtc + Interval;
        }

        /// <summary>
        /// A next check time of MinValue means no check has run yet, so one is due at once.
        /// </summary>
        internal static bool IsDue(bool enabled, bool registrationInProgress, DateTime nowUtc, DateTime nextCheckUtc)
        {
            return enabled && !registrationInProgress && nowUtc >= nextCheckUtc;
        }
    }
}
