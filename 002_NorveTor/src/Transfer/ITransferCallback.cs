/*
 * Declares notifications for a transfer run and its items, including a conflict hook that returns
 * the action to take.
 */
using NorveTor.Native;

namespace NorveTor.Transfer
{
    public interface ITransferCallback
    {
        void OnTransferStart();

        /// <summary>
        /// This overload also receives the total item count and the total size.
        /// </summary>
        void OnTransferStart(int lTotalCount, long llTotalSize);

        void OnItemTransferStart(TransferItem item);

        FileConflictAction OnItemTransferHandleConflict(TransferItem source, TransferItem target);

        void OnItemTransferEnd(TransferItem item, TransferResult result);

        void OnItemTransferProgress(TransferItem item, TransferProgress progress);

        void OnTransferEnd(TransferResult result);
    }
}
