using NorveTor.Native;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// DiscDrive is zero, so a default-initialized value means restoring from a disc drive.
    /// </summary>
    public enum RestoreSourceType
    {
        DiscDrive = 0,      /**< restore from disc drive. */
        BackupFile,       /**< restore from backup file. */
    }
    /// <summary>
    /// StdCall must match the native caller; the delegate instance must stay referenced while
    /// native code can still call it, or the collector may free the thunk.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RestoreStartCallback();


    /// <summary>
    /// Progress of a restore module: availInfo says which arguments hold data (a finished file and
    /// its size, or a percentage and the remaining seconds, or a step name in currentFile).
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RestoreProgressCallback(ProgressAvailableInfo availInfo, int progressOrState, long remainingTimeOrFileSize, [MarshalAs(UnmanagedType.LPWStr), In] string currentFile, int lNBErrorCode);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RestoreEndCallback(int lNBErrorCode);

    /// <summary>
    /// The numeric values are part of the native contract and must not be renumbered.
    /// </summary>
    public enum ShowDialogStatus {
        SDS_Unknown = 0,
        SDS_WaitCDStart = 1,                    /**< waiting for CD insert */
        SDS_WaitCDEnd = 2,                      /**< waiting for CD removal */
        SDS_WaitCDRefresh = 3,                  /**< waiting for blank CD insert */
        SDS_ChangeDrive = 4,                    /**< just erased, waiting for other CD drive */
        SDS_EraseRW = 5,                        /**< non blank, ask user to erase before burn */
        SDS_DiscExistingWarning = 6,            /**< warning can ignore */
        SDS_NotEnoughDiskSpace = 7,             /**< not enough space on disc image, only for multi image burning */
        SDS_CheckRedOrBlueLimitation = 8,       /**< Red disc / Blue disc limitation */
        SDS_MultisessionNotSupported = 9,       /**< multisession is not supported for this job */
    } 

    public enum ShowDialogResult {
        SDR_Unknown = 0,
  SDR_Ok = 1,       /**< ok */
  SDR_Cancel = 2,   /**< user canceled */
  SDR_Retry = 3     /**< do again */
    }

    /// <summary>
    /// The returned value tells the native engine how to proceed; SDR_Retry asks it to repeat the
    /// step that raised the dialog.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate ShowDialogResult ShowDialog(int discNo, ShowDialogStatus status, ShowDialogMessages messages);


    /// <summary>
    /// With no StructLayout attribute, a struct is laid out sequentially by default, so field order
    /// here defines the native layout.
    /// </summary>
    public struct RestoreOptions
    {
        /// <summary>
        /// Each LPWStr field is marshalled as a pointer to a UTF-16 string, and null stays a null
        /// pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string RestoreName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string RetoreDataPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string TargetPath;

        public ConflictProcess ConflictProcess;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string Password;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string BackupArchivePath;
        /// <summary>
        /// This field is private but still marshalled, so it keeps its slot in the layout even
        /// though callers cannot set it here.
        /// </summary>
        RestoreStartCallback RestoreStartCallback;

        public RestoreProgressCallback RestoreProgressCallback;
        public RestoreEndCallback RestoreEndCallback;
        public FileConflictCallback FileConflictCallback;
        public BrowseRestoreSourceCallback BrowseRestoreSourceCallback;
        public StopRestoreCallback StopRestoreCallback;

    }
    /// <summary>
    /// The native loop polls this; returning true asks it to stop the restore.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate bool StopRestoreCallback();
}
