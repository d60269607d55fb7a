/*
 * Carries restore settings to native code as one struct laid out field by field in declaration
 * order.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    /// <summary>
    /// Sequential layout with CharSet.Unicode makes each ByValTStr field an inline UTF-16 buffer,
    /// so SizeConst counts characters, not bytes. Reordering, retyping or resizing any field shifts
    /// the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct HDDRestoreInitInfo
    {
        public HDDRestoreConflictDecision conflictDecision;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL, not a one-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool IsArchive;// bool IsArchive ;
        [MarshalAs(UnmanagedType.Bool)]
        public bool shouldRestoreToOriginalPath; //  bool bRestoreToOriginalPath;
        public ushort compressionLevel; //unsigned short usCompressionLevel
        public HDDRestoreCryptAlgoType cryptAlgoType; // HDDRestoreCrypteAlgoType CryptAlgoType;
        /// <summary>
        /// The marshaller cuts a longer string to SizeConst minus one characters so the buffer
        /// keeps its terminating null. For example, at most 255 characters of a password fit here.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szPassword; //char szPassword[MAX_PASSWORD_PLAIN_LEN] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szJobID; //char szJobID[MAX_NAME] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szJobName;// char szJobName[MAX_NAME] ;
        /// <summary>
        /// Holds at most 519 characters plus the terminating null, like the other 520-character
        /// path buffers below.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szBackupFolder;// char szBackupFolder[MAX_PATH] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szRestoreFolder;//char szRestoreFolder[MAX_PATH] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szNbiFilePath; // char szNbiFilePath[MAX_PATH] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szNbixFilePath;// char szNbixFilePath[MAX_PATH] ;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
        public string szAppDataPath;//char szAppDataPath[MAX_PATH] ;
        public HDDRestoreSelectedPaths selectedPaths; //HDDRestoreSelectedPaths_t
    }
}
