/*
 * Lists the two transfer actions: Delete is 0 and Copy is 1.
 */
namespace NorveTor.Transfer
{
    public enum TransferActionType
    {
        Delete,
        Copy
    }
}
