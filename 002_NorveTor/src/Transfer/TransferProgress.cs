/*
 * Holds byte counts for a transfer's progress: bytes done, the total, and the latest chunk's size,
 * which defaults to 0.
 */
using System;

namespace NorveTor.Transfer
{
    public class TransferProgress
    {
        //In byte
        public TransferProgress(Int64 transferredSize, Int64 totalSize, int latestSize = 0)
        {
            TransferredSize = transferredSize;
            TotalSize  = totalSize;
            LatestSize = latestSize;
        }

        public Int64 TransferredSize { get; set; }

        public Int64 TotalSize { get; set; }

        public int LatestSize { get; set; }
    }
}
