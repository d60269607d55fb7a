/*
 * Sequential Unicode struct passed to native code to start a backup. It holds the target drive
 * letter, names and ids, the native compression level, a password and five callback delegates.
 * Those delegates must stay referenced for as long as native code may call them, or the garbage
 * collector can reclaim them.
 */
using System.Runtime.InteropServices;

namespace NorveTor.Native
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BackupOptions
    {
        public char TargetDrive;
        public string BackupName;
        public string BackupId;
        public string JobId;
        public CompressionLevel CompressLevel;
        public string Password;
        public BackupProgress ProgressCallback;
        public BackupStep BackupStepCallback;
        public BurningProgress BurningProgressCallback;
        public ShowDialog ShowDialogCallback;
        public BackupFinished BackupFinishedCallback;
    }
}
