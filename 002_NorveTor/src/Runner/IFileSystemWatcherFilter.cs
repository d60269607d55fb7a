/*
 * Declares checks that decide, for each full path, whether a deleted or changed entry is ignored.
 */
namespace NorveTor.Runner
{
    public interface IFileSystemWatcherFilter
    {
        bool IgnoreDeletedFileSystem(string fullPath);
        bool IgnoreChangedFileSystem(string fullPath);
    }
}
