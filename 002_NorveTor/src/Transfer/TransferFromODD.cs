/*
 * Restores files from an optical disc. Start builds one native entry per item from its PathTo and
 * passes these, with the options given at construction, to the native routine. Stop asks the
 * native side to cancel. A null callback is passed to the base.
 */
using NorveTor.Native;
using System.Linq;
using System.Collections.Generic;

namespace NorveTor.Transfer
{
    class TransferFromODD : TransferFrom
    {
        RestoreOptions options;
        public TransferFromODD(IList<TransferItem> transferList, RestoreOptions restoreOptions)
            : base(transferList, null)
        {
            options = restoreOptions;
        }

        public override bool Start()
        {
            RestoreFileEntry[] filesToRestore = _transferList.Select(ti => new RestoreFileEntry { FilePath = ti.PathTo}).ToArray();
            return ODDRestoreMethods.RestoreFiles(filesToRestore, filesToRestore.Count(), ref options);
        }

        public override bool Stop()
        {
            ODDRestoreMethods.CancelRestoreFiles();
            return true;
        }
    }
}
