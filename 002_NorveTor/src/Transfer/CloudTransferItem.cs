/*
 * Holds a cloud file and its transfer result, carried as a transfer item's custom data.
 */
using BackItUp.OnlineService;

namespace NorveTor.Transfer
{
    class CloudTransferItem
    {

        public ICloudFile File {get;set;}
        public TransferResult Result { get; set; }
       
    }
}
