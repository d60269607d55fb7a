/*
 * Backup callback events numbered 0 to 7. Overall Start and End are 0 and 1, and the per-item and
 * volume events follow, with ItemEnd last at 7.
 */
namespace NorveTor.Native
{
    /// <summary>
    /// The HDDBackup_Callback related definition
    /// </summary>
    public enum HDDBackupEvent
    {
        HDDBackupEvent_Start,
        HDDBackupEvent_End,
        HDDBackupEvent_ItemStart,
        HDDBackupEvent_ItemBackedUpPartially,
        HDDBackupEvent_ItemProgress,
        HDDBackupEvent_VolumeFinished,
        HDDBackupEvent_AllFileBackedup,
        HDDBackupEvent_ItemEnd
    }
}
