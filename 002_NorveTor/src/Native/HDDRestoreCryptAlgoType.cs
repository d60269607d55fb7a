/*
 * Values run from NONE at 0 to MD5 at 4, so reordering the members changes every value after the
 * move.
 */
namespace NorveTor.Native
{
    /// <summary>
    /// The crypto algorithm type
    /// </summary>
    public enum HDDRestoreCryptAlgoType
    {
        HDDRestoreCryptAlgoType_NONE,
        HDDRestoreCryptAlgoType_OLDZIP,
        HDDRestoreCryptAlgoType_WINDOWS,
        HDDRestoreCryptAlgoType_AES,
        HDDRestoreCryptAlgoType_MD5
    }
}
