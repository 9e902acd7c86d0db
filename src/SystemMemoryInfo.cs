/*
 * Both public getters go through Read with a flag that picks the total or the available value. On
 * Windows it fills a native structure through kernel32. On other platforms it scans /proc/meminfo
 * for the matching key. A failed call, a missing library or entry point, or an unreadable or
 * unparsable file each give 0 instead of an exception.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Physical memory of the PC in bytes: GlobalMemoryStatusEx on Windows, /proc/meminfo
    /// elsewhere. 0 means the value could not be read.
    /// </summary>
    internal static class SystemMemoryInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            /// <summary>
            /// The native call requires Length to be set to the structure's size before it is made.
            /// </summary>
            internal uint Length;
            internal uint MemoryLoad;
            internal ulong TotalPhys;
            internal ulong AvailPhys;
            internal ulong TotalPageFile;
            internal ulong AvailPageFile;
            internal ulong TotalVirtual;
            internal ulong AvailVirtual;
            internal ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

        internal static ulong GetTotalPhysicalMemoryBytes()
        {
            return Read(true);
        }

        internal static ulong GetAvailablePhysicalMemoryBytes()
        {
            return Read(false);
        }

        private static ulong Read(bool total)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // Two uint fields and seven ulong fields marshal to 8 + 56 = 64 bytes, the
                    // value stored in Length.
                    var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx)) };
                    // A false result yields 0, and the last error is not read.
                    if (!GlobalMemoryStatusEx(ref status)) return 0UL;
                    return total ? status.TotalPhys : status.AvailPhys;
                }
                catch (DllNotFoundException)
                {
                    return 0UL;
                }
                catch (EntryPointNotFoundException)
                {
                    return 0UL;
                }
            }
            // Linux reports kilobytes under these keys, which the parser below converts to bytes.
            return ReadProcMeminfo(total ? "MemTotal:" : "MemAvailable:");
        }

        // A /proc/meminfo line reads like "MemTotal:       16318652 kB".
        private static ulong ReadProcMeminfo(string key)
        {
            try
            {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    // The key includes its colon, so it matches only a whole field name at the
                    // start of a line.
                    if (!line.StartsWith(key, StringComparison.Ordinal)) continue;
                    // For "MemTotal:       16318652 kB" the parts are ["16318652", "kB"], giving
                    // 16318652 × 1024 = 16,710,299,648 bytes.
                    string[] parts = line.Substring(key.Length).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    ulong kilobytes;
                    if (parts.Length > 0 && ulong.TryParse(parts[0], out kilobytes))
                        return kilobytes * 1024UL;
                    // The first matching line decides the result. If its number does not parse,
                    // later lines are not searched.
                    return 0UL;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Reached when no line matches or the file cannot be read. A missing file raises
            // FileNotFoundException, an IOException, and also ends here.
            return 0UL;
        }
    }
}
