// Stand-in for AlphaFS's static class Alphaleonis.Win32.Filesystem.File: the members the code
// calls, handed on to System.IO.File.
using System;
using System.IO;
using System.Text;

namespace Alphaleonis.Win32.Filesystem
{
    public static class File
    {
        public static void Copy(string sourceFileName, string destFileName)
        {
            System.IO.File.Copy(sourceFileName, destFileName);
        }

        public static void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            System.IO.File.Copy(sourceFileName, destFileName, overwrite);
        }

        public static FileStream Create(string path)
        {
            return System.IO.File.Create(path);
        }

        /// <summary>Creates or overwrites the file and writes it in the given encoding. The path
        /// format is not needed by System.IO and is not used.</summary>
        public static StreamWriter CreateText(string path, Encoding encoding, PathFormat pathFormat)
        {
            return new StreamWriter(path, false, encoding);
        }

        public static void Delete(string path)
        {
            System.IO.File.Delete(path);
        }

        public static bool Exists(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>The file's length in bytes.</summary>
        public static long GetSize(string path)
        {
            return new System.IO.FileInfo(path).Length;
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access)
        {
            return System.IO.File.Open(path, mode, access);
        }

        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return System.IO.File.Open(path, mode, access, share);
        }

        public static StreamReader OpenText(string path)
        {
            return System.IO.File.OpenText(path);
        }

        public static StreamReader OpenText(string path, Encoding encoding)
        {
            return new StreamReader(path, encoding);
        }

        public static string ReadAllText(string path)
        {
            return System.IO.File.ReadAllText(path);
        }

        public static void WriteAllText(string path, string contents)
        {
            System.IO.File.WriteAllText(path, contents);
        }

        public static void SetAttributes(string path, FileAttributes fileAttributes)
        {
            System.IO.File.SetAttributes(path, fileAttributes);
        }

        public static void SetCreationTimeUtc(string path, DateTime creationTimeUtc)
        {
            System.IO.File.SetCreationTimeUtc(path, creationTimeUtc);
        }

        public static void SetLastWriteTimeUtc(string path, DateTime lastWriteTimeUtc)
        {
            System.IO.File.SetLastWriteTimeUtc(path, lastWriteTimeUtc);
        }
    }
}
