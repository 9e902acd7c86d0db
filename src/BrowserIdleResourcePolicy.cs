/*
 * Decides whether the browser may drop into an idle, resource-saving state. Every flag must be
 * favorable and the pending delay must reach the three-second minimum.
 */
using System;

namespace ItemManiaAutoRelist
{
    internal static class BrowserIdleResourcePolicy
    {
        internal static readonly TimeSpan MinimumIdleDuration = TimeSpan.FromSeconds(3.0);
        internal static readonly TimeSpan ReactivationTimeout = TimeSpan.FromSeconds(5.0);

        internal static bool ShouldEnter(
            bool highPerformanceMode,
            bool backgroundMode,
            bool connected,
            bool unavailable,
            bool workInProgress,
            TimeSpan delay)
        {
            // The delay check is inclusive, so exactly 3.0 seconds qualifies and 2.9 seconds does
            // not.
            return highPerformanceMode
                && backgroundMode
                && connected
                && !unavailable
                && !workInProgress
                && delay >= MinimumIdleDuration;
        }
    }
}
