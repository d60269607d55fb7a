/*
 * Decides whether a path lives on a removable drive. A path counts as fixed only when both the
 * engine and the drive info report its root as Fixed, and any other type counts as removable.
 */
using System.IO;
using BackItUp.NLogger;
using NorveTor.Migration;

namespace NorveTor
{
    public static class CoreUtility
    {
        public static bool IsRemovableDevice(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;

            DriveType driveType = DriveType.Unknown;
            try
            {
                string drive = Alphaleonis.Win32.Filesystem.Directory.GetDirectoryRoot(path);
                driveType = NBEngineInstance.Instance.GetDriverType(drive);
                Alphaleonis.Win32.Filesystem.DriveInfo di = new Alphaleonis.Win32.Filesystem.DriveInfo(drive);
                if (driveType == DriveType.Fixed && di.DriveType == DriveType.Fixed)
                    driveType = DriveType.Fixed;
                else
                    driveType = DriveType.Removable;
            }
            catch
            {
                // Errors while reading the root or the drive type give false, the same answer as
                // an empty path.
                return false;
            }
            return (driveType == DriveType.Removable);
        }
    }
}
