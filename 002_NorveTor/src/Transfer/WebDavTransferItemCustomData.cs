/*
 * Per-item retry count and last result for WebDAV transfers.
 */
namespace NorveTor.Transfer
{
    class WebDavTransferItemCustomData
    {
        public uint RetryCount { get; set; }
        public TransferResult Result { get; set; }
    }
}
