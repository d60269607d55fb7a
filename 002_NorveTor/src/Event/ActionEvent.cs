/*
 * Two plain enums numbered from 0. ActionEvent names event kinds, from file conflicts and dialogs
 * to Backup_ODD and Restore_ODD prompts, and ActionType names the backup, restore and sync flows.
 */
namespace NorveTor.Event
{
    public enum ActionEvent
    {
        Unknown,
        FileConflict,
        CommonDialog,
        NotEnoughDiskSpace,
        CloseDialog,
        Backup_ODD_WaitCDStart,
        Backup_ODD_WaitCDEnd,
        Backup_ODD_WaitCDRefresh,
        Backup_ODD_ChangeDrive,
        Backup_ODD_EraseRW,
        Backup_ODD_DiscExistingWarning,
        Backup_ODD_CheckLimitation,
        Restore_ODD_Browse,
        MissingBackupTarget,
        Backup_ODD_MultisessionNotSupported,
        ConnectToRemote,
    }

    public enum ActionType { Backup_Common, Backup_ODD, Restore_ODD, Sync, Restore_Common, }
}
