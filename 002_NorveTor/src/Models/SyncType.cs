/*
 * Sync directions with explicit values, from None at 0 to MasterSlave at 4.
 */
namespace NorveTor.Models
{
    public enum SyncType
    {
        None = 0,

        SyncBothSide = 1,

        LeftToRight = 2,

        RightToLeft = 3,

        MasterSlave = 4
    }
}
