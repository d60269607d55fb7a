// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.DriveInfo: the members the code calls,
// handed on to System.IO.DriveInfo.
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
    public sealed class DriveInfo
    {
        private readonly System.IO.DriveInfo _drive;

        /// <summary>
        /// AlphaFS accepts a network share such as \\server\share here. On Windows,
        /// System.IO.DriveInfo rejects it with an ArgumentException.
        /// </summary>
        public DriveInfo(string driveName)
            : this(new System.IO.DriveInfo(driveName))
        {
        }

        private DriveInfo(System.IO.DriveInfo drive)
        {
            _drive = drive;
        }

        public static DriveInfo[] GetDrives()
        {
            return System.IO.DriveInfo.GetDrives().Select(d => new DriveInfo(d)).ToArray();
        }

        public string Name
        {
            get { return _drive.Name; }
        }

        public bool IsReady
        {
            get { return _drive.IsReady; }
        }

        public long AvailableFreeSpace
        {
            get { return _drive.AvailableFreeSpace; }
        }

        public DriveType DriveType
        {
            get { return _drive.DriveType; }
        }
    }
}
