using System;
using System.Linq;
using Utilities.Extensions;
using System.Net;
using System.Text.RegularExpressions;

using Path = Alphaleonis.Win32.Filesystem.Path;

namespace NorveTor.Cloud
{
    /// <summary>
    /// Maps local folders to folder paths in the online store under a per-machine root, and store
    /// paths back to local paths. The machine segment is fixed once per process.
    /// </summary>
    public class CloudPathMapper
    {
        public static String MachineName { get; private set; }

        /// <summary>
        /// MachineName must be set before MachineCloudRootPath is built from it, so the order of
        /// these two steps matters.
        /// </summary>
        static CloudPathMapper()
        {
            try
            {
                MachineName = Dns.GetHostName();
            }
            catch (InvalidOperationException)
            {
                // Fallback so every store path still has a machine segment when the host name
                // cannot be read.
                MachineName = "My PC";
            }
            MachineCloudRootPath = string.Format("/{0}/{1}/", BackUpRootName, MachineName);
        }

        // Get this machine's cloud root folder path
        public static string MachineCloudRootPath { get; private set; }

        public const string BackUpRootName = "Ellemex BackItUp";
        //only applicable to whole drive backups in the setup.ini
        private const string driveSuffix = "";
        // Drive part of a root without a name ("/"), so such paths keep their drive level.
        private const string namelessRootDrivePart = "root";

        /// <summary>
        /// Convert a local file path to cloud path
        /// </summary>
        /// <param name="localPath">the local file to be mapped to cloud</param>
        /// <param name="jobName">job name if exist, otherwise is null</param>
        /// <returns></returns>
        public static string ConvertTo(string localPath,string jobName) 
        {
            // Gives the drive segment, e.g. "C:\Data\.git" has root "C:\" and trims to "C:".
            var rootDirOnly = Path.GetPathRoot(localPath).Trim(Path.DirectorySeparatorChar);
            if (rootDirOnly == null)
            {
                return null;    
            }

            //format        /Ellemex BackItUp/<JOBNAME/USERNAME>/<PHYSICALDRIVE>+<ENCODED_FOLDER_PATH>
            var drivePart = rootDirOnly.Length == 0 ? namelessRootDrivePart : rootDirOnly.Replace(":", driveSuffix);
            // Everything after the drive, with separators turned into '/', e.g. "\Data\.git"
            // becomes "/Data/.git".
            var folderPart = localPath.Substring(rootDirOnly.Length)
                                      .Replace(Path.DirectorySeparatorChar, '/');
            // Folder paths always end with '/' here, which the encode step and the per-segment
            // split below rely on.
            if (folderPart.Last() != '/')
            {
                folderPart += "/";
            }
            // Hidden (dot) folders are stored under a prefixed name; see EncodeLocalPath.
            folderPart = EncodeLocalPath(folderPart);
            // With no job name the job segment is left out entirely, so paths without a job sit
            // one level higher.
            if (string.IsNullOrEmpty(jobName))
            {
                return String.Format("/{0}/{1}/{2}{3}", BackUpRootName, MachineName, drivePart, folderPart);
            }
            return String.Format("/{0}/{1}/{2}/{3}{4}", BackUpRootName, MachineName, jobName, drivePart, folderPart);
        }
        /// <summary>
        /// Item1 Plain text cloud folder path,
        /// Item2 for RFC3305 escaped string folder path
        /// 
        /// Arguments and Return value are the same as above overloading
        /// </summary>
        public static Tuple<string, string> ConvertToWithEscaped(string localPath, string jobName)
        {
            var rootDirOnly = Path.GetPathRoot(localPath).Trim(Path.DirectorySeparatorChar);
            if (rootDirOnly == null)
            {
                return null;
            }

            //format        /Ellemex BackItUp/<JOBNAME/USERNAME>/<PHYSICALDRIVE>+<ENCODED_FOLDER_PATH>
            var drivePart = rootDirOnly.Replace(":", driveSuffix);
            var folderPart = localPath.Substring(rootDirOnly.Length)
                                      .Replace(Path.DirectorySeparatorChar, '/');
            if (folderPart.Last() != '/')
            {
                folderPart += "/";
            }
            // Hidden (dot) folders are stored under a prefixed name; see EncodeLocalPath.
            folderPart = EncodeLocalPath(folderPart);

            // Escapes each segment on its own so the '/' separators survive. As folderPart ends
            // with '/', the last element is always empty and the loop stops there, e.g. "/Data/a
            // b/" splits to ["", "Data", "a b", ""] and gives "/Data/a%20b/".
            var splited = folderPart.Split('/');
            string escaped_folderPart = string.Empty;
            for (var i = 0; i < splited.Length; i++)
            {
                if (i == splited.Length - 1) // last special: split -> "abcde/" become "abcde", "" split into [""].
                {
                    if (!splited[i].IsNullOrEmpty())
                    {
                        continue;
                    }
                    break;
                }
                escaped_folderPart += (Uri.EscapeDataString(splited[i]) + "/");
            }

            // Item1 and Item2 always have the same segments; only Item2 is escaped.
            if (string.IsNullOrEmpty(jobName))
            {
                return new Tuple<string, string>(
                    String.Format("/{0}/{1}/{2}{3}", BackUpRootName, MachineName, drivePart, folderPart),
                    String.Format("/{0}/{1}/{2}{3}", Uri.EscapeDataString(BackUpRootName),
                                                    Uri.EscapeDataString(MachineName),
                                                    Uri.EscapeDataString(drivePart), 
                                                    escaped_folderPart)
                    );
            }
            return new Tuple<string, string>(
                    String.Format("/{0}/{1}/{2}/{3}{4}", BackUpRootName, MachineName, jobName, drivePart, folderPart),
                    String.Format("/{0}/{1}/{2}/{3}{4}", Uri.EscapeDataString(BackUpRootName),
                                                         Uri.EscapeDataString(MachineName),
                                                         Uri.EscapeDataString(jobName),
                                                         Uri.EscapeDataString(drivePart),
                                                         escaped_folderPart)
                    );

        }

        /// <summary>
        /// Convert a cloud path to local file path
        /// </summary>
        /// <param name="cloudPath">the remote cloud folder/file to be mapped to local path</param>
        /// <param name="cloudBase">the base folder for cloud suffix</param>
        /// <param name="localBasePath">the root folder for local restored path</param>
        ///  <param name="localBasePath">cloudPath=>/cloudRoot/test/test_sub/file.txt</param>
        /// <param name="cloudBase">     /cloudRoot/test</param>
        /// <param name="localBasePath">  C:\\NEW1\test_local</param>
        /// Result local path(converted from cloud)=>C:\NEW1\test_local\test_sub\file.txt
        /// <returns></returns>
        public static string ConvertFrom(string cloudPath, string cloudBase, string localBasePath) 
        {
            // Defaults the base to this machine's root only when no base and no local target are
            // given and the path lies under that root.
            if (cloudBase == null && localBasePath == null && cloudPath.StartsWith(MachineCloudRootPath,StringComparison.OrdinalIgnoreCase))
            {
                cloudBase = MachineCloudRootPath;
            }
            if (cloudBase == null)
            {
                return null;
            }

            //formmat        /DRIVEPATH/FOLDERPATH
            //to             C:\FOLDERPATH
            var restOfPath = cloudPath.Substring(cloudBase.Length);
            //accepted
            /*
             * A/B   DriveLetter/FolderPath
             * A/    Get Root Folder
             * A     Get Root Folder
             */
            restOfPath = DecodeCloudPath(restOfPath);
            restOfPath = restOfPath.Replace('/',Path.DirectorySeparatorChar);
            if (localBasePath == null)
            {
                // Without a local base, the first segment is taken as the drive. It is accepted
                // only if it is one character followed by driveSuffix.
                var firstDir = restOfPath.Split("\\".ToArray(), StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
                if (firstDir != null && firstDir.EndsWith(driveSuffix) && firstDir.Length == driveSuffix.Length + 1)
                {
                    // Anything after the drive segment becomes the folder, e.g. "C\Data\x" maps to
                    // "C:\Data\x" and "C" alone maps to "C:\".
                    if (restOfPath.Length - firstDir.Length - 1 > 0)
                    {
                        return String.Format("{0}:\\{1}", firstDir[0], restOfPath.Substring(firstDir.Length + 1));
                    }
                    return String.Format("{0}:\\", firstDir[0]);
                }
                return null;
            }
            // The leading separator is trimmed so Path.Combine does not treat the rest as rooted
            // and drop localBasePath.
            var localPath = Path.Combine(localBasePath, restOfPath.TrimStart(Path.DirectorySeparatorChar));
            // Results that resolve outside the base, e.g. through "..", give null instead of a
            // path.
            if (!IsWithinFolder(localBasePath, localPath))
            {
                return null;
            }
            return localPath;
        }

        /// <summary>
        /// Compares full paths without regard to case. The appended separator stops "C:\Base2" from
        /// counting as inside "C:\Base".
        /// </summary>
        private static bool IsWithinFolder(string basePath, string path)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath)
                               .TrimEnd(Path.DirectorySeparatorChar);
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                               .TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.Equals(fullBase, StringComparison.OrdinalIgnoreCase) ||
                   fullPath.StartsWith(fullBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static string EncodeLocalPath(string folderPath)
        {
            // Prefixes every segment that starts with a dot, e.g. "/Data/.git/" becomes
            // "/Data/_.git/". DecodeCloudPath undoes this.
            return folderPath.Replace("/.", "/_.");
        }

        /// <summary>
        /// Undoes EncodeLocalPath on the folders of a cloud path, the segments a '/' follows, e.g.
        /// "/Data/_.git/a.txt" becomes "/Data/.git/a.txt"; a file's own name was not encoded.
        /// </summary>
        public static string DecodeCloudPath(string cloudPath)
        {
            return Regex.Replace(cloudPath, "(^|/)_(?=\\.[^/]*/)", "$1");
        }
    }
}
