/*
 * Publishes a DayChanged event when the local calendar date differs from the date recorded at the
 * previous change. The date is checked whenever Windows reports a system time change, or when a
 * caller wires TimerElapsed to a timer.
 */
using BackItUp.NLogger;
using Microsoft.Win32;
using System;
using System.Timers;

namespace NorveTor.Event
{
    public class DateEventArgs:EventArgs
    {
        public DateEventType EventType { get; protected set; }

        public DateEventArgs(DateEventType ty)
        {
            EventType = ty;
        }
    }

    public class DateEvent:Event
    {
        private static DateEvent _instance = null;
        public static DateEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DateEvent();
                }
                return _instance;
            }
        }
        /// <summary>
        /// Starts at construction time so that the first check after midnight fires; it is updated
        /// only when an event is sent.
        /// </summary>
        private DateTime dtLast = DateTime.Now;

        private DateEvent():base()
        {
            SystemEvents.TimeChanged += SystemEvents_TimeChanged;
        }

        ~DateEvent()
        {
            SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
        }

        //timer event
        public void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            CheckDate();
        }

        //Windows event
        private void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            CheckDate();
        }

        private void CheckDate()
        {
            DateTime now = DateTime.Now;
            // Any date difference counts, so setting the clock back to an earlier day also sends
            // DayChanged.
            if(now.Date != dtLast.Date)
            {
                LogHelper.DefaultLogger.DebugFormat("DateEvent::CheckDate, Date changed, Current:{0}, Last:{1}", now.Date, dtLast.Date);
                DateEventArgs args = new DateEventArgs(DateEventType.DayChanged);
                Send(args);
                dtLast = now;
            }
        }
    }
}
