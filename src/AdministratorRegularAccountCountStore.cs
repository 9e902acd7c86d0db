using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// The administrator's own regular account count, the twin of BuyerRegularAccountCountStore.
    /// It is kept in administrator-regular-account-count.txt, which cloud settings sync carries.
    /// </summary>
    internal static class AdministratorRegularAccountCountStore
    {
        /// <summary>
        /// A readable saved value is clamped to 1..100. A missing or unreadable file gives the
        /// default of 3.
        /// </summary>
        internal static int GetCount()
        {
            try
            {
                string path = GetPath();
                int savedValue;
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path, Encoding.UTF8).Trim(),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out savedValue))
                {
                    return RegularAccountIndexPolicy.NormalizeAdministratorCount(savedValue);
                }
            }
            catch { }
            return RegularAccountIndexPolicy.DefaultAdministratorAccountCount;
        }

        /// <summary>
        /// The count is clamped to 1..100 before writing. IO errors reach the caller.
        /// </summary>
        internal static void SaveCount(int accountCount)
        {
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, RegularAccountIndexPolicy.NormalizeAdministratorCount(accountCount)
                .ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }

        private static string GetPath()
        {
            return ProductAccountStorageScope.Combine("AccountSettings", "administrator-regular-account-count.txt");
        }
    }
}
