/*
 * Lists transfer outcomes, with Ok as 0 and Unknown as 4.
 */
namespace NorveTor.Transfer
{
    public enum TransferError
    {
        Ok,
        Cancelled,
        NetworkError,
        LocalError,
        Unknown
    }
}
