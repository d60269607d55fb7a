/*
 * TimerEvent is a one-shot or repeating timed event driven by the TimerEventObserver singleton.
 * Instances are created only through createTimerEvent, which registers them with the observer. On
 * each tick, the observer calls InternalNotify for every event whose NextRunTime has passed.
 * InternalNotify sends a TimerEventArgs with a running count and updates ShouldRaised, and the
 * observer then removes events whose ShouldRaised is false. ResetTimer re-arms an event and
 * registers it again, and CloseEvent unregisters it. Requested times that are not in the future
 * are shifted forward by 5 seconds.
 */
using System;
using System.Timers;
using BackItUp.NLogger;

namespace NorveTor.Event
{
    public class TimerEventArgs : System.EventArgs
    {
        public System.DateTime Time
        {
            get;
            protected set;
        }
        public uint Count
        {
            get;
            protected set;
        }

        public TimerEventArgs(System.DateTime time, uint count)
        {
            Time = time;
            Count = count;
        }
    }

    public class TimerEvent : Event
    {
        private const string LOG_TAG = "TimeEvent";
        protected BackItUp.NLogger.ILog _logger = LogManager.GetLogger(LOG_TAG);

        public bool AutoReset { get; set; }

        private bool _shouldRaised = false;
        /// <summary>
        /// With AutoReset the getter returns true whatever the field holds, so the observer never
        /// removes an auto-reset event on its own.
        /// </summary>
        public bool ShouldRaised
        {
            get
            {
                if (this.AutoReset == true)
                {
                    return true;
                }

                return _shouldRaised;
            }

            set
            {
                _shouldRaised = value;
            }
        }

        private DateTime _nextRunTime = DateTime.MinValue;
        /// <summary>
        /// Changed only through the constructor and ResetTimer. InternalNotify never advances it,
        /// so an auto-reset event fires again on every observer tick once this time has passed.
        /// </summary>
        public System.DateTime NextRunTime
        {
            get
            {
                return _nextRunTime;
            }
        }
               
        public string Identity { get; set; }

        #region constructors

        private TimerEvent()
        {
        }

        private TimerEvent(System.DateTime dtNextRun, bool autoReset = false)
        {
            _nextRunTime = dtNextRun;
            this.AutoReset = autoReset;
            // Must be true at registration because the observer removes any listed event whose
            // ShouldRaised is false on its next tick, even if that event has not fired yet.
            this.ShouldRaised = true;
        }

        #endregion constructors

        #region public methods

        /// <summary>
        /// After this call the event no longer fires until ResetTimer adds it again.
        /// </summary>
        public void CloseEvent()
        {
            TimerEventObserver.GetInstance().RemoveTimerObserver(this);
        }

        public bool ResetTimer(System.DateTime time)
        {
            bool retVal = false;

            //Timer is old
            double s = 5;
            // A past time only gains 5 seconds. For example, a time one minute ago becomes 55
            // seconds ago, which is still past, so the next observer tick fires it.
            if (time <= DateTime.Now)
            {
                time = time.AddSeconds(s);
                _logger.InfoFormat(">>>>>>>>>>>>>>>>>>>The new timer is older than DateTime.Now, raise event after 5s");
            }
            _nextRunTime = time;
            this.ShouldRaised = true;
            _logger.InfoFormat(">>>>>>>>>>>>>>>>>>>The New Time: _nextRunTime = {0}", _nextRunTime.ToString());
            // Re-registration is needed because a one-shot event is removed from the observer
            // after it fires. AddTimerObserver ignores an event that is already listed.
            TimerEventObserver.GetInstance().AddTimerObserver(this);

            return retVal;
        }

        #endregion

        public void InternalNotify(System.Object sender, ElapsedEventArgs e)
        {
            uint nCount = 0;

            // The count continues from the previous args held as LastEventArgs. The first firing,
            // or any earlier args of another type, gives 0, and each later firing adds 1.
            TimerEventArgs obArgs = this.LastEventArgs as TimerEventArgs;
            if (obArgs != null)
            {
                nCount = obArgs.Count + 1;
            }

            TimerEventArgs ev = new TimerEventArgs(e.SignalTime, nCount);
            Send(ev);
            _logger.InfoFormat(">>>>>>>>>>>>>>>>>>>Send Timer Event, Timer: {0}, Now {1}", this._nextRunTime, DateTime.Now);

            if (this.AutoReset == true)
            {
                this.ShouldRaised = true;
            }
            else
            {
                // Marks a one-shot event for removal. The observer does this in the same tick,
                // right after notifying.
                this.ShouldRaised = false;
            }
        }


        /// <summary>
        /// The only way to build a TimerEvent from outside, because both constructors are private.
        /// Registration happens here, so the returned event is already live.
        /// </summary>
        public static TimerEvent createTimerEvent(System.DateTime time, bool bAutoReset = false)
        {
            TimerEvent newTimer = null;

            //Timer is old
            double s = 5;
            // Same adjustment as in ResetTimer: a time that is not in the future gains 5 seconds,
            // which may still leave it in the past.
            if (time <= DateTime.Now)
            {
                time = time.AddSeconds(s);
            }

            newTimer = new TimerEvent(time, bAutoReset);
            TimerEventObserver.GetInstance().AddTimerObserver(newTimer);

            return newTimer;
        }
    }
}
