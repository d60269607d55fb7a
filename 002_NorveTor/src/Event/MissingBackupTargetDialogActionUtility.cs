/*
 * Holds the job, target folder and backup source for a missing-target dialog, plus the new folder
 * the user selected.
 */
using NorveTor.Models;

namespace NorveTor.Event
{
    public class MissingBackupTargetDialogActionUtility
    {
        public bool IsWaitResult { get; set; }
        public Job CurJob { get; set; }
        public string TargetFolder { get; set; }
        public BackupSource BKSource { get; set; }
        public string UserSelectedNewFolder { get; set; }
    }
}
