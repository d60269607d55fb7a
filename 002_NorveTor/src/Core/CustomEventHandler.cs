/*
 * Delegate signatures for custom events and job running-state changes.
 */
namespace NorveTor.Core
{
    public delegate void CustomEventHandler(object sender, CustomEventArgs e);
    public delegate void JobRunningStateChangedEventHandler(object sender, Models.Job job);
}
