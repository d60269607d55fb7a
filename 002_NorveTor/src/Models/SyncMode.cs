/*
 * Sync overwrite policies, numbered 0 to 2 in declared order.
 */
namespace NorveTor.Models
{
    public enum SyncMode
    {
        AlwaysOverwrite,

        NotOverwrite,

        OverwriteIfNewer
    }
}
