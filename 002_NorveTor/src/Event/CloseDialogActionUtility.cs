/*
 * Carries the ErrorCode that a close-dialog request passes to its handler.
 */
using NorveTor.Error;

namespace NorveTor.Event
{
    public class CloseDialogActionUtility
    {
        public ErrorCode ErrCode { get; set; }
    }
}
