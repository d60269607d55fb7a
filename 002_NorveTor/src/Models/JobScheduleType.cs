/*
 * Schedule kinds, from None at 0 to DeviceConnected at 6.
 */
namespace NorveTor.Models
{
    public enum JobScheduleType
    {
        None,
        Manualy,
        Daily,
        Weekly,
        Monthly,
        Continuously,
        DeviceConnected,
    }
}
