using System;

namespace ItemManiaAutoRelist
{
    /// <summary>
    /// What ProductSessionStore keeps on disk between runs. Public properties, because
    /// JavaScriptSerializer writes and reads only those.
    /// </summary>
    internal sealed class RememberedProductSession
    {
        public string Email { get; set; }
        public string RefreshToken { get; set; }
    }

    /// <summary>
    /// A product login or licence failure. Definitive means retrying will not help (the main
    /// window closes); ClearStoredSession means the saved login can no longer be used.
    /// </summary>
    internal sealed class ProductAuthException : Exception
    {
        internal ProductAuthException(string message, bool definitive, bool clearStoredSession)
            : base(message)
        {
            Definitive = definitive;
            ClearStoredSession = clearStoredSession;
        }

        internal bool Definitive { get; private set; }
        internal bool ClearStoredSession { get; private set; }
    }

    /// <summary>
    /// One HTTP answer as FirebaseProductAuthClient.SendAsync reads it. ServerUtc comes from the
    /// response's Date header.
    /// </summary>
    internal sealed class ProductHttpResponse
    {
        internal int StatusCode;
        internal string Body = "";
        internal DateTime ServerUtc;
    }

    internal enum ApplicationThemeMode
    {
        System,
        Light,
        Dark
    }
}
