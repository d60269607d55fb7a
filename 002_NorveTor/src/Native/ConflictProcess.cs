/*
 * Native conflict modes 0 to 4, ordered differently from ConflictOption.
 */
namespace NorveTor.Native
{
    public enum ConflictProcess
    {
        CP_AlwaysReplace = 0,
        CP_ReplaceOld,
        CP_RenameKeepBoth,
        CP_DoNotReplace,
        CP_AskMe
    }
}
