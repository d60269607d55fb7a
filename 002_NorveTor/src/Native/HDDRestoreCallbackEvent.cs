/*
 * Restore callback events numbered 0 to 6: start, end, overall progress, then per-item start,
 * progress and end, with Conflict last at 6.
 */
namespace NorveTor.Native
{
    public enum HDDRestoreCallbackEvent
    {
        HDDRestoreCallbackEvent_Start,
        HDDRestoreCallbackEvent_End,
        HDDRestoreCallbackEvent_Progress,
        HDDRestoreCallbackEvent_ItemStart,
        HDDRestoreCallbackEvent_ItemProgress,
        HDDRestoreCallbackEvent_ItemEnd,
        HDDRestoreCallbackEvent_Conflict
    }
}
