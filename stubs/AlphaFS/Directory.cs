// Stand-in for AlphaFS's static class Alphaleonis.Win32.Filesystem.Directory: the members the
// code calls, handed on to System.IO.Directory.
namespace Alphaleonis.Win32.Filesystem
{
    public static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path)
        {
            return new DirectoryInfo(System.IO.Directory.CreateDirectory(path));
        }

        public static void Delete(string path, bool recursive)
        {
            System.IO.Directory.Delete(path, recursive);
        }

        public static bool Exists(string path)
        {
            return System.IO.Directory.Exists(path);
        }

        public static string GetDirectoryRoot(string path)
        {
            return System.IO.Directory.GetDirectoryRoot(path);
        }
    }
}
