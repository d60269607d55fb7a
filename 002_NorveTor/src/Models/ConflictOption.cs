/*
 * Conflict choices numbered 0 to 4, unlike ConflictProcess, where 0 is CP_AlwaysReplace.
 */
namespace NorveTor.Models
{
    public enum ConflictOption
    {
        DonnotReplace = 0,
        ReplaceAlways,
        ReplaceOld,
        Rename,
        AskMe
    }
}
