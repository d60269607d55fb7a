/*
 * Named shortcuts to shared loggers: each get asks LogManager, which returns the cached logger for
 * that name, so repeated gets return the same instance.
 */
namespace BackItUp.NLogger
{
    public static class LogHelper
    {
        public static ILog DefaultLogger
        {
            get { return LogManager.DefaultLogger; }
        }

        public static ILog UILogger
        {
            get { return LogManager.GetLogger("UI"); }
        }

        public static ILog IndexLogger
        {
            get { return LogManager.GetLogger("Index"); }
        }

        public static ILog OnlineLogger
        {
            get { return LogManager.GetLogger("Online"); }
        }
    }
}
