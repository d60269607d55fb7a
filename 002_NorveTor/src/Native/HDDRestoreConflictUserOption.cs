/*
 * User replies to a restore conflict, numbered 0 to 4: Yes, ReplaceAll, No, Cancel, and Nothing
 * last.
 */
namespace NorveTor.Native
{
    public enum HDDRestoreConflictUserOption
    {
        HDDRestoreConflictUserOption_Yes,
        HDDRestoreConflictUserOption_ReplaceAll,
        HDDRestoreConflictUserOption_No, ///< lpParam2 为NULL，表示跳过当前冲突项
        HDDRestoreConflictUserOption_Cancel,
        HDDRestoreConflictUserOption_Nothing
    }
}
