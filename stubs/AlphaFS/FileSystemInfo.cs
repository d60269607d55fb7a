// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.FileSystemInfo, FileInfo and DirectoryInfo:
// the members the code calls, each object wrapping the matching System.IO object. Listings
// return these AlphaFS types, as the callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Alphaleonis.Win32.Filesystem
{
    public abstract class FileSystemInfo
    {
        private readonly System.IO.FileSystemInfo _info;

        internal FileSystemInfo(System.IO.FileSystemInfo info)
        {
            _info = info;
        }

        internal static FileSystemInfo Wrap(System.IO.FileSystemInfo info)
        {
            var dir = info as System.IO.DirectoryInfo;
            if (dir != null)
            {
                return new DirectoryInfo(dir);
            }
            return new FileInfo((System.IO.FileInfo)info);
        }

        public FileAttributes Attributes
        {
            get { return _info.Attributes; }
        }

        public DateTime CreationTime
        {
            get { return _info.CreationTime; }
        }

        public DateTime CreationTimeUtc
        {
            get { return _info.CreationTimeUtc; }
        }

        public DateTime LastWriteTimeUtc
        {
            get { return _info.LastWriteTimeUtc; }
        }

        public bool Exists
        {
            get { return _info.Exists; }
        }

        public string Extension
        {
            get { return _info.Extension; }
        }

        public string FullName
        {
            get { return _info.FullName; }
        }

        public string Name
        {
            get { return _info.Name; }
        }

        public void Delete()
        {
            _info.Delete();
        }
    }

    public sealed class FileInfo : FileSystemInfo
    {
        private readonly System.IO.FileInfo _file;

        public FileInfo(string fileName)
            : this(new System.IO.FileInfo(fileName))
        {
        }

        internal FileInfo(System.IO.FileInfo file)
            : base(file)
        {
            _file = file;
        }

        public long Length
        {
            get { return _file.Length; }
        }
    }

    public sealed class DirectoryInfo : FileSystemInfo
    {
        private readonly System.IO.DirectoryInfo _dir;

        public DirectoryInfo(string path)
            : this(new System.IO.DirectoryInfo(path))
        {
        }

        internal DirectoryInfo(System.IO.DirectoryInfo dir)
            : base(dir)
        {
            _dir = dir;
        }

        public DirectoryInfo Root
        {
            get { return new DirectoryInfo(_dir.Root); }
        }

        public FileInfo[] GetFiles()
        {
            return _dir.GetFiles().Select(f => new FileInfo(f)).ToArray();
        }

        public FileInfo[] GetFiles(string searchPattern)
        {
            return _dir.GetFiles(searchPattern).Select(f => new FileInfo(f)).ToArray();
        }

        public DirectoryInfo[] GetDirectories()
        {
            return _dir.GetDirectories().Select(d => new DirectoryInfo(d)).ToArray();
        }

        public FileSystemInfo[] GetFileSystemInfos()
        {
            return _dir.GetFileSystemInfos().Select(Wrap).ToArray();
        }

        public IEnumerable<FileSystemInfo> EnumerateFileSystemInfos()
        {
            return _dir.EnumerateFileSystemInfos().Select(Wrap);
        }
    }
}
