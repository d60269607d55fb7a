// Stand-in for AlphaFS's Alphaleonis.Win32.Filesystem.PathFormat: only the value the code passes
// (File.CreateText(path, Encoding, PathFormat.LongFullPath)). System.IO needs no path format, so
// the value is accepted and not used.
namespace Alphaleonis.Win32.Filesystem
{
    public enum PathFormat
    {
        LongFullPath
    }
}
