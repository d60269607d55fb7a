/*
 * Passes an ErrorCode and the current Job to a common dialog, with a flag for whether a result is
 * awaited.
 */
using NorveTor.Error;
using NorveTor.Models;

namespace NorveTor.Event
{
    public class CommonDialogActionUtility
    {
        public ErrorCode ErrCode { get; set; }
        public bool IsWaitResult { get; set; }
        public Job CurJob { get; set; }
    }
}
