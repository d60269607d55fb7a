/*
 * Passes the ODD backup job, its dialog messages and a disc count to the ODD backup dialog.
 */
using NorveTor.Models;
using NorveTor.Native;

namespace NorveTor.Event
{
    public class ODDBackupActionUtility
    {
        public BackupJob ODDJob { get; set; }
        public ShowDialogMessages Messages { get; set; }
        public int ODDInsertDicsNo { get; set; }
    }
}
