/*
 * Restore conflict decisions numbered 0 to 4, with ReplaceOld last at 4, after AskUser.
 */
namespace NorveTor.Native
{
    public enum HDDRestoreConflictDecision
    {
        HDDRestoreConflictDecision_Skip,
        HDDRestoreConflictDecision_Replace,
        HDDRestoreConflictDecision_Rename,
        HDDRestoreConflictDecision_AskUser,
        HDDRestoreConflictDecision_ReplaceOld
    }
}
