/*
 * Answers to a file conflict, from ReplaceAll at 0 to Cancel at 3.
 */
namespace NorveTor.Native
{
    public enum FileConflictAction
    {
        FCA_ReplaceAll = 0,
        FCA_Replace,
        FCA_NotReplace,
        FCA_Cancel
    }
}
