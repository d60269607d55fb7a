/*
 * Helpers for dates, drives and network paths, plus product information and values read from the
 * settings. Drive queries take the mounted drive whose root is the longest prefix of the full
 * path, and answer 0 or false when there is none or it is not ready. Network-path helpers split on
 * both separator kinds, so "\\host\share" and "//host/share" behave alike. Debug mode and the
 * lookup of an installed old product return fixed answers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace Utilities.Common
{
    public static partial class Utility
    {
        /// <summary>
        /// The exclusive lower bound of IsAvailableDateTime.
        /// </summary>
        private static readonly DateTime firstAvailableDate = new DateTime(1900, 1, 1);

        /// <summary>
        /// Debug mode unlocks licensed features in the licence manager; this build has none.
        /// </summary>
        public static bool IsInDebugModel()
        {
            return false;
        }

        public static ComTypes.FILETIME DateTimeToFiletime(DateTime time)
        {
            // Times earlier than FromFileTimeUtc(0), which ToFileTimeUtc would reject, are clamped
            // to 0.
            long fileTime = time < DateTime.FromFileTimeUtc(0) ? 0 : time.ToFileTimeUtc();
            // The 64-bit count is split into two 32-bit halves; 0x0000000100000002 gives low 2 and
            // high 1.
            return new ComTypes.FILETIME { dwLowDateTime = (int)(fileTime & 0xFFFFFFFF), dwHighDateTime = (int)(fileTime >> 32) };
        }

        /// <summary>Parses the "yyyy/MM/dd HH:mm:ss" times of the .nbix catalogue; MinValue when unreadable.</summary>
        public static DateTime ConvertJsonToDatetime(string text, DateTimeKind kind)
        {
            DateTime time;
            // The format must match exactly in the invariant culture; a missing time part or extra
            // text fails and gives MinValue.
            if (!DateTime.TryParseExact(text, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                return DateTime.MinValue;
            }
            // The parsed value is not converted; only its Kind is set.
            return DateTime.SpecifyKind(time, kind);
        }

        public static bool IsAvailableDateTime(DateTime time)
        {
            // Both bounds are exclusive: the first available date itself and any time from the
            // start of the calendar's last day on are rejected.
            return time > firstAvailableDate && time < DateTime.MaxValue.Date;
        }

        /// <summary>The mounted drive that holds the path (the longest matching root).</summary>
        public static DriveInfo GetDriveOfPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // The longest matching root wins, so a path on a mount nested under "/" maps to that
            // mount rather than to "/".
            return DriveInfo.GetDrives()
                .Where(d => fullPath.StartsWith(d.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(d => d.Name.Length)
                .FirstOrDefault();
        }

        public static long GetAvailableFreeSpace(string path)
        {
            DriveInfo drive = GetDriveOfPath(path);
            // An unknown or unready drive reports 0 free bytes, the same value as a full drive.
            return drive != null && drive.IsReady ? drive.AvailableFreeSpace : 0;
        }

        public static bool IsFAT32Volume(string path)
        {
            DriveInfo drive = GetDriveOfPath(path);
            if (drive == null || !drive.IsReady)
            {
                return false;
            }
            string format = drive.DriveFormat ?? string.Empty;
            // FAT32 is the Windows format name; vfat and msdos are the names other systems give
            // the same file system.
            return format.Equals("FAT32", StringComparison.OrdinalIgnoreCase) || format.Equals("vfat", StringComparison.OrdinalIgnoreCase) || format.Equals("msdos", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNetworkPath(string path)
        {
            // Only a leading double separator of either kind counts.
            return !string.IsNullOrEmpty(path) && (path.StartsWith(@"\\") || path.StartsWith("//"));
        }

        /// <summary>"\\host\share\dir" gives "host".</summary>
        public static string GetHostNameFromNetworkPath(string path)
        {
            string[] parts = SplitNetworkPath(path);
            // A path that is empty or holds only separators gives an empty string.
            return parts.Length > 0 ? parts[0] : string.Empty;
        }

        /// <summary>"\\host\share\dir" gives "\\host\share", the root of a network path.</summary>
        public static string GetNetworkPathFolderName(string path)
        {
            string[] parts = SplitNetworkPath(path);
            // Reuses the path's own first two characters and first separator, so
            // "//host/share/dir" gives "//host/share".
            return path.Substring(0, 2) + string.Join(path.Substring(0, 1), parts.Take(2));
        }

        private static string[] SplitNetworkPath(string path)
        {
            // Leading separators are stripped and empty segments dropped, so doubled separators
            // inside the path make no empty parts.
            return path.TrimStart('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string GetProductVersion()
        {
            return typeof(Utility).Assembly.GetName().Version.ToString();
        }

        public static string GetProductCopyright()
        {
            var attribute = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(typeof(Utility).Assembly, typeof(AssemblyCopyrightAttribute));
            return attribute != null ? attribute.Copyright : string.Empty;
        }

        /// <summary>The cloud client keys come from the settings; none are built in.</summary>
        public static string GetClientID()
        {
            return AppSettings.Instance.GetString("CloudClientId", string.Empty);
        }

        public static string GetClientSecret()
        {
            return AppSettings.Instance.GetString("CloudClientSecret", string.Empty);
        }

        /// <summary>The installer's affiliation id, kept as a setting here.</summary>
        public static string GetAffiliationIDFromRigister()
        {
            return AppSettings.Instance.GetString("AffiliationID", string.Empty);
        }

        /// <summary>An installation of the old product would be found in the Windows registry; none is here.</summary>
        public static InstalledBIUInfo GetInstalledBIUInfo()
        {
            // Only IsInstalled is set; every other property stays null.
            return new InstalledBIUInfo { IsInstalled = false };
        }
    }

    /// <summary>
    /// Details of an installed copy of the old product, as plain settable properties.
    /// </summary>
    public class InstalledBIUInfo
    {
        public bool IsInstalled { get; set; }
        public string ProductCode { get; set; }
        public string UpgradeCode { get; set; }
        public string DisplayName { get; set; }
        public string Version { get; set; }
        public string InstallLocation { get; set; }
        public string ExecutableFile { get; set; }
    }
}
