/*
 * Declares an empty abstract base type with only a protected constructor.
 */
namespace NorveTor.Event
{
    public abstract class ActionUtility
    {
        protected ActionUtility()
        {
        }
    }
}
