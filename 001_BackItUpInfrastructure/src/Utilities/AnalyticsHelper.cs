using BackItUp.NLogger;

namespace Utilities.Common
{
    /// <summary>
    /// Usage analytics. The analytics service is outside code that is not rebuilt here: an event is
    /// only written to the log.
    /// </summary>
    public static class AnalyticsHelper
    {
        public static void TrackEvent(string category, string action)
        {
            LogHelper.DefaultLogger.InfoFormat("Analytics event: {0} / {1}", category, action);
        }
    }
}
