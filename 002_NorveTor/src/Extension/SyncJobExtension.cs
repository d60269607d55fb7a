/*
 * Decides from a sync job's mode whether a source file should overwrite its destination.
 */
using NorveTor.Models;

namespace NorveTor.Extension
{
    public static class SyncJobExtension
    {
        /// <summary>
        /// NotOverwrite gives false. OverwriteIfNewer, or AlwaysOverwrite with SyncBothSide, gives
        /// true only when the source's UTC write time is strictly later, so equal times give false.
        /// AlwaysOverwrite in any other case gives true, and any other mode gives false.
        /// </summary>
        public static bool Overwritefile(this SyncJob syncJob, string srcPath, string dstPath)
        {
            bool bOverwrite = false;
            if(syncJob.SyncOption.SyncMode == SyncMode.NotOverwrite)
            {
                return bOverwrite;
            }
            else if(syncJob.SyncOption.SyncMode == SyncMode.OverwriteIfNewer || 
                (syncJob.SyncOption.SyncMode == SyncMode.AlwaysOverwrite && syncJob.SyncOption.SyncType == SyncType.SyncBothSide))
            {
                Alphaleonis.Win32.Filesystem.FileInfo srcFileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(srcPath);
                Alphaleonis.Win32.Filesystem.FileInfo dstFileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(dstPath);
                //判断源文件和目的文件的文件上次修改时间，是否源文件比目的文件更新
                if (srcFileInfo.LastWriteTimeUtc > dstFileInfo.LastWriteTimeUtc)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            else if(syncJob.SyncOption.SyncMode == SyncMode.AlwaysOverwrite)
            {
                // This is logged for every overwrite in this branch, whatever the timestamps are.
                BackItUp.NLogger.LogHelper.DefaultLogger.DebugFormat("[Sync][SyncJobRunner]Src({0}) is older than Dst({1}), but overwrite accroidng to the sync mode AlwaysOverwrite", srcPath, dstPath);
                return true;
            }
            return bOverwrite;
        }

    }
}
