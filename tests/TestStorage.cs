using System;
using System.IO;

namespace ItemManiaAutoRelist.Tests
{
    /// <summary>
    /// Points the per-user application data folder at a fresh temporary home and initialises
    /// ProductAccountStorageScope there for one product user, as the login dialog does.
    /// </summary>
    internal static class TestStorage
    {
        private static readonly object Sync = new object();
        private static string _home;

        internal static string Home
        {
            get
            {
                lock (Sync)
                {
                    if (_home == null)
                    {
                        _home = Path.Combine(Path.GetTempPath(), "imar-tests-" + Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(_home);
                        // Mono resolves LocalApplicationData from XDG_DATA_HOME.
                        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home);
                        Environment.SetEnvironmentVariable("LOCALAPPDATA", _home);
                    }
                    return _home;
                }
            }
        }

        /// <summary>Initialises the storage scope for a new product user and returns its root.</summary>
        internal static string InitializeNewUser()
        {
            string unused = Home;
            ProductAccountStorageScope.Initialize("test-user-" + Guid.NewGuid().ToString("N"));
            return ProductAccountStorageScope.GetRootPath();
        }
    }
}
