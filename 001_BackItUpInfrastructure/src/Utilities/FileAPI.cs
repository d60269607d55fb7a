/*
 * Thin wrappers over System.IO for paths, directories, file sizes and file times, plus building
 * and recognising disk-full errors. GetDiskFullException builds an IOException with the HRESULT
 * that IsDiskFull matches, so code can raise this condition and later detect it the same way as a
 * real one.
 */
using System;
using System.IO;

namespace Utilities.Common
{
    public static class FileAPI
    {
        private const int HR_ERROR_HANDLE_DISK_FULL = unchecked((int)0x80070027);
        private const int HR_ERROR_DISK_FULL = unchecked((int)0x80070070);

        public static string CombimePath(string folder, string name)
        {
            return Path.Combine(folder, name);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        public static bool IsFileExisting(string path)
        {
            return File.Exists(path);
        }

        public static long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// Fills both values through ref with local times, each read by a separate call.
        /// </summary>
        public static void GetFileTime(string path, ref DateTime creationTime, ref DateTime lastWriteTime)
        {
            creationTime = File.GetCreationTime(path);
            lastWriteTime = File.GetLastWriteTime(path);
        }

        /// <summary>
        /// The last-write time comes before the creation time here, the reverse of GetFileTime's
        /// order; the creation time is set first.
        /// </summary>
        public static void SetFileTime(string path, DateTime lastWriteTime, DateTime creationTime)
        {
            File.SetCreationTime(path, creationTime);
            File.SetLastWriteTime(path, lastWriteTime);
        }

        public static IOException GetDiskFullException()
        {
            return new IOException("There is not enough space on the disk.", HR_ERROR_DISK_FULL);
        }

        /// <summary>True for the disk-full errors of Windows and for ENOSPC ("No space left on device").</summary>
        public static bool IsDiskFull(Exception ex)
        {
            if (ex == null)
            {
                return false;
            }
            // The HRESULT tests cover the Windows codes; elsewhere the result depends on an
            // IOException whose message contains "No space left" in any case.
            return ex.HResult == HR_ERROR_DISK_FULL || ex.HResult == HR_ERROR_HANDLE_DISK_FULL
                || (ex is IOException && ex.Message.IndexOf("No space left", StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
