/*
 * Pairs a FileConflict with the FileConflictAction chosen for it in the dialog.
 */
using NorveTor.Native;

namespace NorveTor.Event
{
    public class ConflictActionUtility
    {
        public FileConflict Conflict { get; set; }

        public FileConflictAction SelectedAction { get; set; }
    }
}
