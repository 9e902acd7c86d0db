using System;
using System.Collections.Generic;
using System.IO;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// Everything stored on this PC for one regular account: its files under AccountSettings, its
    /// product photo, its engine state file, its Chrome profile and its automatic premium history.
    /// Deleting an account removes all of it, and the last account then moves into the freed
    /// index, the same way the account list itself is reindexed.
    /// </summary>
    internal static class RegularAccountDataStore
    {
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg" };

        internal static string[] GetRegularSettingFileNamesForSelfTest(int accountIndex)
        {
            return GetSettingFileNames(accountIndex).ToArray();
        }

        /// <summary>
        /// Removes the deleted account's data and renames the last account's data to the deleted
        /// index. With deleted 4 and last 7, account 7's files become account 4's. Equal indexes
        /// only delete. The engines of both accounts must be stopped and their browsers closed.
        /// </summary>
        internal static void DeleteAndReindexAccount(int deletedAccountIndex, int lastAccountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(deletedAccountIndex)
                || !RegularAccountIndexPolicy.IsValid(lastAccountIndex)
                || deletedAccountIndex > lastAccountIndex)
            {
                throw new ArgumentOutOfRangeException(nameof(deletedAccountIndex));
            }

            AccountConfig[] configs = AccountConfig.CreateDefaults(lastAccountIndex + 1);
            AccountConfig deleted = configs[deletedAccountIndex];
            AccountConfig last = configs[lastAccountIndex];
            List<string> deletedSettings = GetSettingFileNames(deletedAccountIndex);
            List<string> lastSettings = GetSettingFileNames(lastAccountIndex);
            string settingsDirectory = ProductAccountStorageScope.Combine("AccountSettings");
            string storageRoot = ProductAccountStorageScope.GetRootPath();
            string imageDirectory = ProductAccountStorageScope.Combine("ProductImages");

            for (int index = 0; index < deletedSettings.Count; index++)
                DeleteFile(Path.Combine(settingsDirectory, deletedSettings[index]));
            DeleteFile(Path.Combine(storageRoot, deleted.StateFileName));
            AccountImageStore.DeleteImage(deletedAccountIndex);
            DeleteDirectory(GetImageDirectory(imageDirectory, deletedAccountIndex));
            DeleteDirectory(deleted.ChromeProfileFolder);

            if (deletedAccountIndex != lastAccountIndex)
            {
                // Both lists are built in the same order, so entry i names the same setting for
                // each account, even where indexes 3 and up use the "regular-account-" names.
                for (int index = 0; index < lastSettings.Count; index++)
                    MoveFile(Path.Combine(settingsDirectory, lastSettings[index]), Path.Combine(settingsDirectory, deletedSettings[index]));
                MoveFile(Path.Combine(storageRoot, last.StateFileName), Path.Combine(storageRoot, deleted.StateFileName));
                foreach (string extension in ImageExtensions)
                    MoveFile(GetFlatImagePath(imageDirectory, lastAccountIndex, extension), GetFlatImagePath(imageDirectory, deletedAccountIndex, extension));
                MoveDirectory(GetImageDirectory(imageDirectory, lastAccountIndex), GetImageDirectory(imageDirectory, deletedAccountIndex));
                MoveDirectory(last.ChromeProfileFolder, deleted.ChromeProfileFolder);
            }

            AutoPremiumRegistrationHistoryStore.DeleteAndReindexAccount(deletedAccountIndex, lastAccountIndex);
        }

        /// <summary>
        /// File names under AccountSettings that belong to the account. Indexes 3 and up use the
        /// "regular-account-" names where the plain name would collide with an older shared file:
        /// index 3 gives "other-listing-review-enabled-regular-account-4.txt".
        /// </summary>
        private static List<string> GetSettingFileNames(int accountIndex)
        {
            if (!RegularAccountIndexPolicy.IsValid(accountIndex)) throw new ArgumentOutOfRangeException(nameof(accountIndex));
            string number = (accountIndex + 1).ToString();
            string separatedSuffix = (accountIndex >= RegularAccountIndexPolicy.DefaultAdministratorAccountCount ? "regular-account-" : "account-") + number;
            return new List<string>
            {
                "product-title-account-" + number + ".txt",
                "character-name-account-" + number + ".txt",
                "product-content-account-" + number + ".txt",
                "hourly-target-account-" + number + ".txt",
                "hourly-targets-account-" + number + ".json",
                "listings-per-server-account-" + number + ".txt",
                "registration-sale-terms-account-" + number + ".json",
                "market-scope-account-" + number + ".json",
                "purchase-application-alert-account-" + number + ".txt",
                "auto-premium-one-hour-account-" + number + ".txt",
                "auto-premium-hours-account-" + number + ".txt",
                "auto-premium-pause-account-" + number + ".txt",
                "vpn-enabled-account-" + number + ".txt",
                "vpn-provider-account-" + number + ".txt",
                "other-listing-review-excluded-words-account-" + number + ".txt",
                "other-listing-review-enabled-" + separatedSuffix + ".txt",
                "premium-listing-excluded-words-" + separatedSuffix + ".txt",
                "premium-other-listings-" + separatedSuffix + ".json"
            };
        }

        private static string GetImageDirectory(string imageDirectory, int accountIndex)
        {
            return Path.Combine(imageDirectory, "account-" + (accountIndex + 1));
        }

        private static string GetFlatImagePath(string imageDirectory, int accountIndex, string extension)
        {
            return Path.Combine(imageDirectory, "product-image-account-" + (accountIndex + 1) + extension);
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        private static void DeleteDirectory(string path)
        {
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path)) Directory.Delete(path, true);
        }

        /// <summary>
        /// A missing source leaves nothing at the destination, so the moved account never
        /// inherits a leftover file of the deleted one.
        /// </summary>
        private static void MoveFile(string source, string destination)
        {
            DeleteFile(destination);
            if (File.Exists(source)) File.Move(source, destination);
        }

        private static void MoveDirectory(string source, string destination)
        {
            DeleteDirectory(destination);
            if (!string.IsNullOrWhiteSpace(source) && Directory.Exists(source)) Directory.Move(source, destination);
        }
    }
}
