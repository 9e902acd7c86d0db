/*
 * Keeps login credentials per account index in two places. Indexes 0–2 and 1000–1099 live only in
 * a locked in-memory dictionary, while indexes 3–5 are serialized, encrypted with Windows DPAPI
 * for the current user, and written to one file per index. Each public entry point that validates
 * an index then branches on IsRegularIndex to either the dictionary or the file path. Saving to a
 * file runs Serialize, then Protect with per-index entropy, then a write; loading reverses these
 * steps and checks the size of both the encrypted and the decrypted bytes. Byte buffers and
 * temporary credential objects are cleared in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ItemManiaAutoRelist
{
    internal static class AccountCredentialStore
    {
        /// <summary>
        /// This 64 KiB bound applies both to the file contents before Unprotect and to the
        /// decrypted payload after it.
        /// </summary>
        private const int MaximumPayloadBytes = 65536;
        /// <summary>
        /// Guards every read and write of RegularCredentials; the file-backed indexes take no lock.
        /// </summary>
        private static readonly object RegularSyncRoot = new object();
        /// <summary>
        /// Holds credentials for regular indexes only, keyed by credential index; being static
        /// memory, it starts empty each run until Save or ReplaceRegularCredentials fills it.
        /// </summary>
        private static readonly Dictionary<int, AccountCredential> RegularCredentials =
            new Dictionary<int, AccountCredential>();

        internal static bool Exists(int accountIndex)
        {
            // Unsupported indexes report false instead of throwing, unlike the other public
            // methods, which call ValidateIndex.
            if (!IsSupportedIndex(accountIndex)) return false;
            if (IsRegularIndex(accountIndex))
            {
                // For a regular index only the dictionary is checked; a legacy file at that
                // index's path does not count here.
                lock (RegularSyncRoot) return RegularCredentials.ContainsKey(accountIndex);
            }

            return File.Exists(GetPath(accountIndex));
        }

        internal static void Save(int accountIndex, string userId, string password)
        {
            ValidateIndex(accountIndex);
            // Null becomes empty and the user id is trimmed, but the password is kept exactly as
            // given, so its leading or trailing spaces matter.
            string normalizedUserId = (userId ?? "").Trim();
            if (normalizedUserId.Length == 0 || string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("아이디와 비밀번호를 모두 입력해 주세요.");
            }

            if (IsRegularIndex(accountIndex))
            {
                lock (RegularSyncRoot)
                {
                    AccountCredential old;
                    // Clear is called on the previous entry before the dictionary slot is
                    // replaced.
                    if (RegularCredentials.TryGetValue(accountIndex, out old)) old.Clear();
                    RegularCredentials[accountIndex] = new AccountCredential
                    {
                        UserId = normalizedUserId,
                        Password = password
                    };
                }
                return;
            }

            SaveFile(accountIndex, normalizedUserId, password);
        }

        private static void SaveFile(int accountIndex, string normalizedUserId, string password)
        {
            AccountCredential credential = new AccountCredential
            {
                UserId = normalizedUserId,
                Password = password
            };
            byte[] plain = Serialize(credential);
            // Entropy depends on the index, so the same Windows user cannot unprotect index 4's
            // file with index 5's entropy.
            byte[] entropy = GetEntropy(accountIndex);
            try
            {
                byte[] protectedBytes = ProtectedData.Protect(
                    plain,
                    entropy,
                    DataProtectionScope.CurrentUser);
                string path = GetPath(accountIndex);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, protectedBytes);
                Array.Clear(protectedBytes, 0, protectedBytes.Length);
            }
            finally
            {
                // The credential copy, the serialized bytes and the entropy are cleared whether
                // Protect or the write succeeds or throws.
                credential.Clear();
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(entropy, 0, entropy.Length);
            }
        }

        internal static AccountCredential Load(int accountIndex)
        {
            ValidateIndex(accountIndex);
            if (IsRegularIndex(accountIndex))
            {
                AccountCredential runtime;
                lock (RegularSyncRoot)
                {
                    if (!RegularCredentials.TryGetValue(accountIndex, out runtime)) return null;
                    // A new object is returned, so the caller never holds the instance stored in
                    // the dictionary.
                    return new AccountCredential
                    {
                        UserId = runtime.UserId,
                        Password = runtime.Password
                    };
                }
            }

            return LoadFile(accountIndex);
        }

        private static AccountCredential LoadFile(int accountIndex)
        {
            string path = GetPath(accountIndex);
            // No file means no saved credential, which is reported as null rather than as an
            // error.
            if (!File.Exists(path)) return null;
            byte[] cipher = File.ReadAllBytes(path);
            if (cipher.Length == 0 || cipher.Length > MaximumPayloadBytes)
            {
                throw new InvalidDataException("저장된 로그인 정보의 크기가 올바르지 않습니다.");
            }

            byte[] entropy = GetEntropy(accountIndex);
            byte[] plain = null;
            try
            {
                // Unprotect throws CryptographicException for a file written by another Windows
                // user or under a different index's entropy; this method does not catch it.
                plain = ProtectedData.Unprotect(
                    cipher,
                    entropy,
                    DataProtectionScope.CurrentUser);
                if (plain.Length == 0 || plain.Length > MaximumPayloadBytes)
                {
                    throw new InvalidDataException("복호화된 로그인 정보가 올바르지 않습니다.");
                }

                return Deserialize(plain);
            }
            finally
            {
                // The cipher, entropy and decrypted buffers are cleared on every exit, including
                // after Deserialize returns and when it throws.
                Array.Clear(cipher, 0, cipher.Length);
                Array.Clear(entropy, 0, entropy.Length);
                if (plain != null) Array.Clear(plain, 0, plain.Length);
            }
        }

        internal static void Delete(int accountIndex)
        {
            ValidateIndex(accountIndex);
            if (IsRegularIndex(accountIndex))
            {
                lock (RegularSyncRoot)
                {
                    AccountCredential old;
                    if (RegularCredentials.TryGetValue(accountIndex, out old)) old.Clear();
                    RegularCredentials.Remove(accountIndex);
                }
                return;
            }

            DeleteFile(accountIndex);
        }

        private static void DeleteFile(int accountIndex)
        {
            string path = GetPath(accountIndex);
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Every existing entry is cleared and removed first, so passing null empties the store.
        /// Keys are account indexes, and each accepted pair is stored under
        /// AccountConfig.GetRegularCredentialIndex of its key.
        /// </summary>
        internal static void ReplaceRegularCredentials(
            Dictionary<int, AccountCredential> credentialsByAccountIndex)
        {
            lock (RegularSyncRoot)
            {
                foreach (AccountCredential old in RegularCredentials.Values) old.Clear();
                RegularCredentials.Clear();
                if (credentialsByAccountIndex == null) return;
                foreach (KeyValuePair<int, AccountCredential> pair in credentialsByAccountIndex)
                {
                    // Rejected keys and entries with a null value, a blank user id or an empty
                    // password are skipped one by one instead of failing the whole replace.
                    if (!RegularAccountIndexPolicy.IsValid(pair.Key)) continue;
                    AccountCredential value = pair.Value;
                    if (value == null || string.IsNullOrWhiteSpace(value.UserId) ||
                        string.IsNullOrEmpty(value.Password)) continue;
                    int credentialIndex = AccountConfig.GetRegularCredentialIndex(pair.Key);
                    // A fresh object with a trimmed user id is stored, so the caller's dictionary
                    // objects are not kept.
                    RegularCredentials[credentialIndex] = new AccountCredential
                    {
                        UserId = value.UserId.Trim(),
                        Password = value.Password
                    };
                }
            }
        }

        /// <summary>
        /// Reads the encrypted file for a regular index, which Load never does for these indexes;
        /// indexes 3–5 return null and unsupported ones throw.
        /// </summary>
        internal static AccountCredential LoadLegacyRegularFile(int credentialIndex)
        {
            ValidateIndex(credentialIndex);
            return IsRegularIndex(credentialIndex) ? LoadFile(credentialIndex) : null;
        }

        /// <summary>
        /// Mirrors LoadLegacyRegularFile: the file is removed only for regular indexes, and indexes
        /// 3–5 are ignored.
        /// </summary>
        internal static void DeleteLegacyRegularFile(int credentialIndex)
        {
            ValidateIndex(credentialIndex);
            if (IsRegularIndex(credentialIndex)) DeleteFile(credentialIndex);
        }

        /// <summary>
        /// Returns true only if two checks pass: Save and Load through GetRegularCredentialIndex(3)
        /// give back the same values, and a Serialize, Protect, Unprotect, Deserialize cycle with
        /// index 5's entropy reproduces them. The second check writes nothing to disk.
        /// </summary>
        internal static bool TestRoundTrip()
        {
            AccountCredential original = new AccountCredential
            {
                UserId = "test-user",
                Password = "test-password!#"
            };
            int memoryIndex = AccountConfig.GetRegularCredentialIndex(3);
            Save(memoryIndex, original.UserId, original.Password);
            AccountCredential runtime = Load(memoryIndex);
            bool mixedRoundTrip = runtime != null &&
                                 runtime.UserId == original.UserId &&
                                 runtime.Password == original.Password;
            if (runtime != null) runtime.Clear();
            Delete(memoryIndex);
            byte[] plain = Serialize(original);
            ValidateIndex(5);
            ValidateIndex(AccountConfig.GetRegularCredentialIndex(3));
            byte[] entropy = GetEntropy(5);
            byte[] protectedBytes = null;
            byte[] unprotected = null;
            AccountCredential restored = null;
            try
            {
                protectedBytes = ProtectedData.Protect(
                    plain,
                    entropy,
                    DataProtectionScope.CurrentUser);
                unprotected = ProtectedData.Unprotect(
                    protectedBytes,
                    entropy,
                    DataProtectionScope.CurrentUser);
                restored = Deserialize(unprotected);
                return mixedRoundTrip &&
                       restored.UserId == original.UserId &&
                       restored.Password == original.Password;
            }
            finally
            {
                original.Clear();
                if (restored != null) restored.Clear();
                Array.Clear(plain, 0, plain.Length);
                Array.Clear(entropy, 0, entropy.Length);
                if (protectedBytes != null) Array.Clear(protectedBytes, 0, protectedBytes.Length);
                if (unprotected != null) Array.Clear(unprotected, 0, unprotected.Length);
            }
        }

        private static byte[] Serialize(AccountCredential credential)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                // The payload is version 1 as a 4-byte int, then each string in BinaryWriter's
                // length-prefixed UTF-8. For user "ab" and password "xyz" that is 4 + (1 + 2) + (1
                // + 3) = 11 bytes.
                writer.Write(1);
                writer.Write(credential.UserId ?? "");
                writer.Write(credential.Password ?? "");
                writer.Flush();
                return stream.ToArray();
            }
        }

        private static AccountCredential Deserialize(byte[] plain)
        {
            using (MemoryStream stream = new MemoryStream(plain, false))
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8))
            {
                // Any other version number is rejected; a truncated payload makes ReadInt32 or
                // ReadString throw EndOfStreamException.
                if (reader.ReadInt32() != 1) throw new InvalidDataException("지원하지 않는 로그인 정보 형식입니다.");
                AccountCredential credential = new AccountCredential
                {
                    UserId = reader.ReadString(),
                    Password = reader.ReadString()
                };
                // An empty field counts as invalid data, in line with Save's refusal to store
                // empty values; the partly built object is cleared before the throw.
                if (credential.UserId.Length == 0 || credential.Password.Length == 0)
                {
                    credential.Clear();
                    throw new InvalidDataException("저장된 로그인 정보가 비어 있습니다.");
                }

                return credential;
            }
        }

        private static byte[] GetEntropy(int accountIndex)
        {
            // Index 4 yields the UTF-8 bytes of this fixed prefix followed by "4"; changing the
            // prefix would make existing files fail to unprotect.
            return Encoding.UTF8.GetBytes(
                "ItemManiaAutoRelist.Credential.v1." + accountIndex);
        }

        private static string GetPath(int accountIndex)
        {
            // File names are one-based: index 3 maps to credentials-account-4.dat and index 1000
            // to credentials-account-1001.dat.
            return ProductAccountStorageScope.Combine(
                "AccountSettings",
                "credentials-account-" + (accountIndex + 1) + ".dat");
        }

        private static void ValidateIndex(int accountIndex)
        {
            if (!IsSupportedIndex(accountIndex)) throw new ArgumentOutOfRangeException("accountIndex");
        }

        private static bool IsSupportedIndex(int accountIndex)
        {
            // For example, 5 and 1099 are accepted, while 6 and 1100 are rejected.
            return (accountIndex >= 0 && accountIndex <= 5) ||
                   (accountIndex >= 1000 && accountIndex < 1100);
        }

        private static bool IsRegularIndex(int credentialIndex)
        {
            // Regular indexes are 0–2 plus 1000–1099, which leaves 3–5 as the only file-backed
            // ones.
            return (credentialIndex >= 0 && credentialIndex < 3) ||
                   (credentialIndex >= 1000 && credentialIndex < 1100);
        }
    }
}
