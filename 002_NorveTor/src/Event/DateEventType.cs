/*
 * Single date event kind, DayChanged, with the value 0.
 */
namespace NorveTor.Event
{
    public enum DateEventType
    {
        DayChanged
    }
}
