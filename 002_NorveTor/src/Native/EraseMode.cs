/*
 * Disc erase modes: full is 0 and fast is 1.
 */
namespace NorveTor.Native
{
    public enum EraseMode
    {
        EM_Full = 0,
        EM_Fast
    }
}
