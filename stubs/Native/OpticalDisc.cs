// Stand-in for the optical-disc backup and restore modules (a device).
namespace NorveTor.Native
{
    public class ODDBackupNativeManager
    {
        public static readonly ODDBackupNativeManager Singleton = new ODDBackupNativeManager();
        public bool Initialize() { return false; }
        public void Dispose() { }
    }

    public static class ODDBackupMethods
    {
        public static bool BackupFiles(BackupFile[] files, int count, ref BackupOptions options, string[] sourceFolders, int sourceCount) { return false; }
        public static void CancelBackup() { }
    }

    public class ODDRestoreNativeManager
    {
        public static readonly ODDRestoreNativeManager Singleton = new ODDRestoreNativeManager();
        public bool Initialize() { return false; }
    }

    public static class ODDRestoreMethods
    {
        public static bool RestoreFiles(RestoreFileEntry[] files, int count, ref RestoreOptions options) { return false; }
        public static void CancelRestoreFiles() { }
    }
}
