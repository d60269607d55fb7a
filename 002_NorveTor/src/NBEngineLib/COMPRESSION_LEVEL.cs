/*
 * Lists compression settings as integers shared with a COM type library enum, matched to it for
 * type equivalence.
 */
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier("BAA3CE76-BD91-4F6F-B863-516D67CCD25A", "NBEngineLib.COMPRESSION_LEVEL")]
    public enum COMPRESSION_LEVEL
    {
        COMPRESSION_COPY_FILES = -2,
        /// <summary>
        /// Takes -1, one above the preceding -2.
        /// </summary>
        COMPRESSION_LEVEL_NONE,
        COMPRESSION_LEVEL_LOW = 0,
        COMPRESSION_LEVEL_NORMAL = 1,
        COMPRESSION_LEVEL_HIGH = 3,
    }
}
