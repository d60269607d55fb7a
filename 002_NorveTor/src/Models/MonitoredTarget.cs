/*
 * Two monitored sides: Left is 0 and Right is 1.
 */
namespace NorveTor.Models
{
    public enum MonitoredTarget
    {
        Left,
        Right,
    }
}
