/*
 * Erase outcomes with explicit values: 0 is no error, 1 to 8 are specific drive or disc failures,
 * and -1 stands apart as ER_ODDERROR.
 */
namespace NorveTor.Native
{
    public enum EraseResult
    {
        ER_ODDERROR = -1,

        ER_NO_ERROR = 0,

        ER_GENERIC_ERROR = 1,
        ER_DRIVE_IN_USE = 2,
        ER_DRIVE_NOT_READY = 3,
        ER_NO_DRIVE = 4,
        ER_DISC_NOT_PRESENT = 5,
        ER_DISC_NOT_PRESENT_TRAY_OPEN = 6,
        ER_DISC_NOT_PRESENT_TRAY_CLOSED = 7,
        ER_OPERATION_NOT_SUPPORTED = 8,
    }
}
