/*
 * Running phases take 0 to 4. NotRunning opens a second group at 20 that runs to
 * JobEndAndFileChanged at 27, so values 5 to 19 are unused.
 */
namespace NorveTor.Models
{
    public enum UIJobState
    {
        PreIndexing = 0,
        Running_Prepare,
        Running_Index,
        Running_Tranfer,
        Cancelling,
        NotRunning = 20,
        Deactived,
        Pending,
        UserAbort,
        UpToData,
        UpToDataAndFileChanged,
        JobEnd,
        JobEndAndFileChanged
    }
}
