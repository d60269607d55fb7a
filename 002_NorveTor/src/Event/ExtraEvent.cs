/*
 * Singleton event that publishes job-related ExtraEventArgs handed in by callers in the same
 * assembly.
 */
using System;
using NorveTor.Models;

namespace NorveTor.Event
{
    public class ExtraEventArgs : EventArgs
    {
        public ExtraEventType ExtraEventType { get; set; }

        public Job Job { get; set; }
    }

    public class ExtraEvent : Event
    {
        private static ExtraEvent _instance = null;
        public static ExtraEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ExtraEvent();
                }
                return _instance;
            }
        }

        internal void PublishEvent(ExtraEventArgs extraEventArgs)
        {
            // Job must be non-null here, since its ToString is called for logging before Send.
            BackItUp.NLogger.LogHelper.DefaultLogger.DebugFormat("ExtraEvent::PublishEvent, type: {0}, info: {1}", extraEventArgs.ExtraEventType.ToString(), extraEventArgs.Job.ToString());
            Send(extraEventArgs);
        }
    }
}
