/*
 * Job kinds, numbered from Backup at 0 to MobileBackup at 4.
 */
namespace NorveTor.Models
{
    public enum JobType
    {
        Backup,
        Restore,
        Sync,
        DriveBackup,
        MobileBackup,
    }
}
