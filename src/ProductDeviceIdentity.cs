using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Identifies this PC and user for licence device activation, runtime logs and payment calls.
    /// The id is the SHA-256 of the machine id and the user name, so it stays the same on every
    /// run for the same machine and user and holds no readable machine data.
    /// </summary>
    internal static class ProductDeviceIdentity
    {
        private static readonly Lazy<string> DeviceId = new Lazy<string>(CreateDeviceId);

        /// <summary>
        /// 64 lowercase hexadecimal characters.
        /// </summary>
        internal static string GetDeviceId()
        {
            return DeviceId.Value;
        }

        /// <summary>
        /// The first 12 characters of the device id in upper case, short enough for a user to
        /// read out to the seller, e.g. "3FA29C01B7D4".
        /// </summary>
        internal static string GetShortDeviceCode()
        {
            return GetDeviceId().Substring(0, 12).ToUpperInvariant();
        }

        private static string CreateDeviceId()
        {
            string material = "ItemManiaAutoRelist.Device.v1|" + ReadMachineId() + "|" +
                (Environment.UserDomainName ?? "").Trim().ToUpperInvariant() + "\\" +
                (Environment.UserName ?? "").Trim().ToUpperInvariant();
            byte[] bytes = Encoding.UTF8.GetBytes(material);
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    return string.Concat(sha256.ComputeHash(bytes)
                        .Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
                }
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Windows keeps the installation's MachineGuid in the registry; Linux keeps the machine id
        /// in /etc/machine-id. When neither can be read, the machine name stands in.
        /// </summary>
        private static string ReadMachineId()
        {
            string machineId = "";
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    {
                        machineId = Convert.ToString(key == null ? null : key.GetValue("MachineGuid"), CultureInfo.InvariantCulture) ?? "";
                    }
                }
                catch { }
            }
            else
            {
                foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            machineId = File.ReadAllText(path, Encoding.ASCII).Trim();
                        }
                    }
                    catch { }
                    if (machineId.Length > 0) break;
                }
            }
            machineId = machineId.Trim().ToLowerInvariant();
            return machineId.Length > 0
                ? machineId
                : "name:" + (Environment.MachineName ?? "").Trim().ToUpperInvariant();
        }
    }
}
