using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Layout must match native code; field order matters.
    /// </summary>
    public struct DriveRestoreOptions
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string RestoreName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string RetoreDataPath; // The user.info.db is placed in this folder

        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetPath;

        public ConflictProcess ConflictProcess;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Password;

        /// <summary>
        /// If the restore data is on the cloud, we need to tell the backup path in native module so that it would 
        /// generate correct file path
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string BackupArchivePath;

        /// <summary>
        /// Sits between the strings and the callbacks, so moving it shifts the native layout.
        /// </summary>
        public PartionInfo SelectedDrive;

        /// <summary>
        /// Private, but it still takes a slot in the layout; removing it shifts the callbacks after
        /// it.
        /// </summary>
        RestoreStartCallback RestoreStartCallback;
        public RestoreProgressCallback RestoreProgressCallback;
        public RestoreEndCallback RestoreEndCallback;
        public FileConflictCallback FileConflictCallback;
        public BrowseRestoreSourceCallback BrowseRestoreSourceCallback;
        public StopRestoreCallback StopRestoreCallback;
    }
}
