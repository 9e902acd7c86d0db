/*
 * Decides whether VPN latency warrants choosing another server: the average must exceed 400 ms
 * over at least three samples, outside the cooldown window.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal static class VpnLatencyPolicy
    {
        internal const int ReselectionThresholdMilliseconds = 400;
        internal const int MinimumSampleCount = 3;
        internal const int ReselectionCooldownMinutes = 10;

        internal static bool ShouldRequestReselection(int averageMilliseconds, int sampleCount, DateTime nowUtc, DateTime nextAllowedUtc)
        {
            // An average of exactly 400 ms does not trigger, while nowUtc equal to nextAllowedUtc
            // does.
            return averageMilliseconds > ReselectionThresholdMilliseconds &&
                sampleCount >= MinimumSampleCount &&
                nowUtc >= nextAllowedUtc;
        }
    }
}
