/*
 * Flag set of media kinds. None is 1 rather than 0, bit 0x0008 is unused, and All sets all sixteen
 * low bits.
 */
using System;

namespace NorveTor.Models
{
    [Flags]
    [Serializable]
    public enum MediaType
    {
        None        = 1,
        Photo       = 0x0002,
        Music       = 0x0004,
        Video       = 0x0010,
        Document    = 0x0020,
        Others      = 0x0040,
        All         = 0xFFFF
    }
}
