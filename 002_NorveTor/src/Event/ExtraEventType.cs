/*
 * Two extra event kinds about scheduled runs, numbered 0 and 1.
 */
namespace NorveTor.Event
{
    public enum ExtraEventType
    {
        ScheduleReadyButNotRun,
        BackingUpAsScheduled,
    }
}
