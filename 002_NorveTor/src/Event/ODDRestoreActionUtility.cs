/*
 * Describes an ODD restore source for a dialog: its type, its name, the drive and the selected
 * path.
 */
using NorveTor.Native;

namespace NorveTor.Event
{
    public class ODDRestoreActionUtility
    {
        public RestoreSourceType SourceType { get; set; }

        public string SourceName { get; set; }

        public string Drive { get; set; }

        public string SelectedPath { get; set; }
    }
}
