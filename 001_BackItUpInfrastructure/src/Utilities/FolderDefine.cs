/*
 * Resolves the application's data folders as paths below one root and creates each on access, so a
 * caller can write into any returned path without checking it first. Nothing is cached: every
 * getter re-reads the environment variable and re-checks the disk on each call. The clean methods
 * empty the temp and file-store folders but keep the folders themselves.
 */
using System;
using System.IO;

namespace Utilities.Common
{
    /// <summary>
    /// Every data folder hangs from one root: the environment variable BACKITUP_DATA when it is
    /// set, else the user's local application-data folder. Getters create their folder. Data of
    /// earlier versions (which migration looks for) sits under CompanyDataFolder and
    /// PriviousVersionDataFolder, apart from the current data under UserDataFolder.
    /// </summary>
    public static class FolderDefine
    {
        /// <summary>
        /// Read by DataRoot on every access, so changing the variable while the program runs moves
        /// every later path.
        /// </summary>
        public const string DataRootVariable = "BACKITUP_DATA";

        public static string ProductName
        {
            get { return "BackItUp"; }
        }

        public static string DataRoot
        {
            get
            {
                // An empty value counts as unset, like a missing variable.
                string root = Environment.GetEnvironmentVariable(DataRootVariable);
                if (string.IsNullOrEmpty(root))
                {
                    // With the variable unset, the root is the local application-data folder plus
                    // "BackItUp".
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
                }
                return Ensure(root);
            }
        }

        /// <summary>
        /// Each getter from here on builds its path on DataRoot or UserDataFolder and passes it
        /// through Ensure, so each access touches the disk; PriviousVersionDataFolder is the one
        /// folder getter that skips Ensure.
        /// </summary>
        public static string LogFolder { get { return Ensure(Path.Combine(DataRoot, "Logs")); } }

        /// <summary>Where the old engine and the old product kept their data.</summary>
        public static string CompanyDataFolder { get { return Ensure(Path.Combine(DataRoot, "Company")); } }

        /// <summary>The data folder of the previous version (not created here).</summary>
        public static string PriviousVersionDataFolder { get { return Path.Combine(DataRoot, "PreviousVersion"); } }

        public static string UserDataFolder { get { return Ensure(Path.Combine(DataRoot, "User")); } }
        public static string SaveJobFolder { get { return Ensure(Path.Combine(UserDataFolder, "Jobs")); } }
        public static string RestoreJobFolder { get { return Ensure(Path.Combine(UserDataFolder, "RestoreJobs")); } }
        public static string JobSettingFolder { get { return Ensure(Path.Combine(UserDataFolder, "JobSetting")); } }
        public static string RestorePointFolder { get { return Ensure(Path.Combine(UserDataFolder, "RestorePoint")); } }
        public static string VirtualDeletedRestorePoint { get { return Ensure(Path.Combine(UserDataFolder, "DeletedRestorePoint")); } }
        public static string DatabaseFolder { get { return Ensure(Path.Combine(UserDataFolder, "Database")); } }
        public static string IndexFolder { get { return Ensure(Path.Combine(UserDataFolder, "Index")); } }
        public static string FileStoreFolder { get { return Ensure(Path.Combine(UserDataFolder, "FileStore")); } }
        public static string TempFolder { get { return Ensure(Path.Combine(UserDataFolder, "Temp")); } }
        /// <summary>
        /// The cloud folders nest two levels, such as User/Cloud/Google; CreateDirectory makes both
        /// levels in one call.
        /// </summary>
        public static string GoogleCloudFolder { get { return Ensure(Path.Combine(UserDataFolder, "Cloud", "Google")); } }
        public static string AmazonCloudFolder { get { return Ensure(Path.Combine(UserDataFolder, "Cloud", "Amazon")); } }
        public static string OneDriveCloudFolder { get { return Ensure(Path.Combine(UserDataFolder, "Cloud", "OneDrive")); } }
        public static string WebDavCloudFolder { get { return Ensure(Path.Combine(UserDataFolder, "Cloud", "WebDav")); } }

        /// <summary>
        /// The TempFolder getter creates the folder, so it always exists before CleanFolder
        /// enumerates it.
        /// </summary>
        public static void CleanTempFolder()
        {
            CleanFolder(TempFolder);
        }

        public static void CleanFileStoreFolder()
        {
            CleanFolder(FileStoreFolder);
        }

        /// <summary>Deletes what the folder holds; entries still in use are left.</summary>
        private static void CleanFolder(string folder)
        {
            // The entries are listed once up front; anything created while the loop runs is left
            // in place.
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                // Each entry is deleted on its own, so a locked file or a denied folder is skipped
                // and the loop goes on with the rest; exceptions of other types still propagate.
                try
                {
                    if (Directory.Exists(entry))
                    {
                        Directory.Delete(entry, true);
                    }
                    else
                    {
                        File.Delete(entry);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Creates the folder with all missing parents and returns the same string, so getters can
        /// wrap their path in one call.
        /// </summary>
        private static string Ensure(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }
    }
}
