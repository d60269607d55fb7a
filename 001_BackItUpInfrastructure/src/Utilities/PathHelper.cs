/*
 * Path string helpers: adding the Windows long-path prefix, comparing folders while ignoring
 * trailing separators, keeping system and temporary entries out of indexing, and marking existing
 * folders with a trailing separator. Windows is recognised by a backslash directory separator.
 */
using System;
using System.IO;

namespace Utilities.Common
{
    public static class PathHelper
    {
        /// <summary>Windows needs the long-path prefix; other systems take the path as it is.</summary>
        public static string GetUnicodePath(string path)
        {
            // A path that already starts with two backslashes, a UNC path or one already prefixed,
            // is returned unchanged; C:\data becomes \\?\C:\data.
            if (Path.DirectorySeparatorChar == '\\' && !string.IsNullOrEmpty(path) && !path.StartsWith(@"\\"))
            {
                return @"\\?\" + path;
            }
            return path;
        }

        public static bool IsDirEqual(string left, string right)
        {
            if (left == null || right == null)
            {
                return left == right;
            }
            char[] separators = { '\\', '/' };
            // Trailing separators of either kind are dropped, so "C:\a\" equals "C:/a/" trimmed to
            // "C:\a" only when the rest matches; case is ignored only on Windows.
            string a = left.TrimEnd(separators);
            string b = right.TrimEnd(separators);
            return string.Equals(a, b, Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>Entries that are never indexed: system and temporary files.</summary>
        public static bool IsExcludedFile(string fullName, FileAttributes attributes)
        {
            // Either attribute on its own is enough to exclude the entry.
            if ((attributes & (FileAttributes.System | FileAttributes.Temporary)) != 0)
            {
                return true;
            }
            string name = Path.GetFileName(fullName) ?? string.Empty;
            // These names are excluded whatever their attributes; the name tests ignore case
            // except for the "~$" prefix.
            return name.StartsWith("~$") || name.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase) || name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
        }

        public static string MakePathEndWithBacksplashIfDirectory(string path)
        {
            // Only a folder that exists at this moment gets the separator; a file or a missing
            // path comes back unchanged.
            if (Directory.Exists(path) && !path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                return path + Path.DirectorySeparatorChar;
            }
            return path;
        }
    }
}
