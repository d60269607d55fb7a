/*
 * Erase-time error codes: -1, then 1 to 3, with no member at 0.
 */
namespace NorveTor.Native
{
    public enum EraseTimeError
    {
        ETR_ODDERROR = -1,
        ETR_NOCD = 1,
        ETR_RECORDERNOTSUPPORTRW = 2,
        ETR_MEDIANOTREWRITABLE = 3
    }
}
