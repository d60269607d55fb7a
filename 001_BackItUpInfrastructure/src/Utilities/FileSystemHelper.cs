using System.IO;
using System.Threading.Tasks;

namespace Utilities.Common
{
    public static class FileSystemHelper
    {
        /// <summary>True for a folder, false for a file, null when the path does not exist.</summary>
        public static bool? IsDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                return true;
            }
            if (File.Exists(path))
            {
                return false;
            }
            return null;
        }

        public static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>Moves a file, replacing the target, on a worker thread.</summary>
        public static Task MoveFileAsync(string source, string target)
        {
            return Task.Run(() =>
            {
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(source, target);
            });
        }
    }
}
