using System;
using System.Globalization;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Memory thresholds for restarting automation browsers before the PC runs short, scaled by
    /// the PC's physical memory. The tiers change at 16 GiB and 32 GiB.
    /// </summary>
    internal static class BrowserMemoryRestartPolicy
    {
        private const long Megabyte = 1024L * 1024L;
        private const ulong Tier16GiB = 16UL * 1024UL * 1024UL * 1024UL;
        private const ulong Tier32GiB = 32UL * 1024UL * 1024UL * 1024UL;

        /// <summary>One account's browser: 1600MB below 16 GiB, 1800MB below 32 GiB, else 2000MB.</summary>
        internal static long CalculatePerAccountThreshold(ulong totalPhysicalMemoryBytes)
        {
            if (totalPhysicalMemoryBytes >= Tier32GiB) return 2000L * Megabyte;
            if (totalPhysicalMemoryBytes >= Tier16GiB) return 1800L * Megabyte;
            return 1600L * Megabyte;
        }

        /// <summary>All automation browsers together: 60% of memory below 16 GiB, 55% below 32 GiB, else 50%.</summary>
        internal static long CalculateCombinedThreshold(ulong totalPhysicalMemoryBytes)
        {
            ulong percent = totalPhysicalMemoryBytes >= Tier32GiB ? 50UL : totalPhysicalMemoryBytes >= Tier16GiB ? 55UL : 60UL;
            return (long)(totalPhysicalMemoryBytes * percent / 100UL);
        }

        /// <summary>Free memory at or below 15% of the total counts as low.</summary>
        internal static ulong CalculateLowAvailableThreshold(ulong totalPhysicalMemoryBytes)
        {
            return totalPhysicalMemoryBytes * 15UL / 100UL;
        }

        internal static string FormatMegabytes(double bytes)
        {
            return Math.Round(bytes / Megabyte).ToString("N0", CultureInfo.InvariantCulture);
        }
    }
}
