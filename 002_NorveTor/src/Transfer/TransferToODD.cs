/*
 * Converts a fixed list of transfer items into native BackupFile records and passes them, together
 * with the source folders, to ODDBackupMethods in one call. Start returns that call's result, and
 * the base receives neither a file store nor a transfer callback.
 */
using System.Collections.Generic;
using System.Linq;
using NorveTor.Native;
using NorveTor.Runner;
using Utilities.Common;

namespace NorveTor.Transfer
{
    public class TransferToODD : TransferTo
    {

        private IList<TransferItem> _transferList;
        BackupOptions backupOptions;
        string[] sourceFolders = null;
        public TransferToODD(IList<TransferItem> transferList, BackupOptions oddBackupOptions, string[] oddSourceFolders) : base(null, null)
        {
            _transferList = transferList;
            backupOptions = oddBackupOptions;
            sourceFolders = oddSourceFolders;
        }

        public override bool Start()
        {
            // Creation and modification times are converted to file-time values, and the directory
            // flag to 1 or 0.
            BackupFile[] files = _transferList.Select(tItem => new BackupFile
            {
                FilePath = tItem.PathFrom,
                Size = tItem.Size,
                CreationTime = Utility.DateTimeToFiletime(tItem.ItemCreationTime),
                ModificationTime = Utility.DateTimeToFiletime(tItem.ItemModifyTime),
                IsDirectory = tItem.IsDir ? 1 : 0
            }).ToArray();

            // sourceFolders must not be null, because its length is read here.
            return ODDBackupMethods.BackupFiles(files, files.Length, ref backupOptions, sourceFolders, sourceFolders.Length);

        }

        public override bool Stop()
        {
            base.Stop();
            // CancelBackup takes no handle or argument.
            ODDBackupMethods.CancelBackup();
            return true;

        }
    }
}
