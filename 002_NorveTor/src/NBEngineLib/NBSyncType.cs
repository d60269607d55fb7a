/*
 * Lists synchronization modes with explicit values 0 to 6, where eNBSyncNone, 0, means no sync
 * mode.
 */
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier("BAA3CE76-BD91-4F6F-B863-516D67CCD25A", "NBEngineLib.NBSyncType")]
    public enum NBSyncType
    {
        eNBSyncNone = 0,
        eNBSyncSynchronize = 1,
        eNBSyncEcho = 2,
        eNBSyncSubscribe = 3,
        eNBSyncContribute = 4,
        eNBSyncCombine = 5,
        eNBSyncReverseContribute = 6
    }
}
