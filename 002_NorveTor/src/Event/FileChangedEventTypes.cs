/*
 * Three file-change event kinds, FileSystem, WatchingIdle and OutsideClosed, numbered 0 to 2.
 */
namespace NorveTor.Event
{
    public enum FileChangedEventTypes
    {
        FileSystem,
        WatchingIdle,
        OutsideClosed,
    }
}
