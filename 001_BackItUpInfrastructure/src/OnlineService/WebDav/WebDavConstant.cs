using System;

namespace BackItUp.OnlineService.WebDav
{
    public static class WebDavConstant
    {
        /// <summary>
        /// How long a request may wait for the server's answer (uploads and download bodies are not
        /// limited by it).
        /// </summary>
        public static readonly TimeSpan DEFAULT_TIMEOUT = TimeSpan.FromSeconds(100);
    }

    /// <summary>
    /// Names of the quota properties of each kind of WebDAV service.
    /// </summary>
    public static class KindsOfWebDavHelper
    {
        private static readonly string[] knownKinds = { "Custom", "pCloud", "QLOUD", "MagentaCLOUD", "HiDrive", "1And1" };

        /// <summary>
        /// Item1 = the property with the used bytes, Item2 = the one with the free bytes (RFC 4331);
        /// null for an unknown kind (kind = OnlineTarget name without "WebDav_").
        /// </summary>
        public static Tuple<string, string> GetSpaceKeys(string kind)
        {
            if (Array.FindIndex(knownKinds, k => string.Equals(k, kind, StringComparison.OrdinalIgnoreCase)) < 0)
            {
                return null;
            }
            return Tuple.Create("quota-used-bytes", "quota-available-bytes");
        }
    }
}
