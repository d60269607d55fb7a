/*
 * Declares internal sync steps: prepare transfer items, transfer them and check file changes.
 */
using NorveTor.Native;
using NorveTor.Transfer;
using System.Threading;

namespace NorveTor.Runner.Operator
{
    internal interface ISyncJobRunnerOperator
    {
        void PrepareAllTransferItems(PrepareModel prepareModel);

        /// <summary>
        /// transferTo and transferEvent are passed by ref, so the implementation may replace
        /// either.
        /// </summary>
        bool Transfer(TransferModel transferModel, ref TransferTo transferTo, ref ManualResetEvent transferEvent);

        bool CheckFileChanges(CheckFileChangesModel checkFileChangesModel);
    }
}
