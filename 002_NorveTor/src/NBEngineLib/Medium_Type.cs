/*
 * Lists storage medium kinds from 0, eNone, to 7, eRemoveable, matching a COM type library enum.
 */
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier("BAA3CE76-BD91-4F6F-B863-516D67CCD25A", "NBEngineLib.Medium_Type")]
    public enum Medium_Type
    {
        eNone,
        eHDD,
        eCD,
        eFTP,
        eTape,
        eOnlineStorage,
        eNetwork,
        eRemoveable
    }
}
