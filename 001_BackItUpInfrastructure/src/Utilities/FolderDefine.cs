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
        public const string DataRootVariable = "BACKITUP_DATA";

        public static string ProductName
        {
            get { return "BackItUp"; }
        }

        public static string DataRoot
        {
            get
            {
                string root = Environment.GetEnvironmentVariable(DataRootVariable);
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ProductName);
                }
                return Ensure(root);
            }
        }

        public static string LogFolder
        {
            get { return Ensure(Path.Combine(DataRoot, "Logs")); }
        }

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
