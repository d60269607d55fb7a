/*
 * A singleton that drives every TimerEvent from one System.Timers.Timer ticking every 10,000 ms.
 * On each tick, while holding a lock on the registration list, it notifies each event whose
 * NextRunTime is already past. It then removes every event whose ShouldRaised is false and
 * forwards the tick to DateEvent. Add and Remove do nothing unless Init has run. UnInit stops the
 * timer and discards all registrations.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using BackItUp.NLogger;

namespace NorveTor.Event
{
    public class TimerEventObserver
    {
        private bool m_bInited = false;
        private List<TimerEvent> m_timers = new List<TimerEvent>();
        private System.Timers.Timer m_obTimer = new System.Timers.Timer();

        private static TimerEventObserver s_sharedInstance = null;

        /// <summary>
        /// Lazy singleton without locking; Init runs on every call and does nothing once started, so
        /// the timer starts at first use and again after UnInit.
        /// </summary>
        public static TimerEventObserver GetInstance()
        {
            if (s_sharedInstance == null)
            {
                s_sharedInstance = new TimerEventObserver();
            }
            s_sharedInstance.Init();
            return s_sharedInstance;
        }

        private TimerEventObserver()
        {
        }

        /// <summary>
        /// The tick period in milliseconds. An event fires on the first tick after its NextRunTime,
        /// so it can fire up to about 10 seconds late.
        /// </summary>
        const int m_maxTimerPeriod = 10000;
        
        #region public methods
        public void Init()
        {
            if (m_bInited == false)
            {
                // With no SynchronizingObject set, System.Timers.Timer raises Elapsed on
                // thread-pool threads, which is why the list is locked in OnTimerElapsed.
                m_obTimer.Interval = m_maxTimerPeriod;
                m_obTimer.AutoReset = true;
                m_obTimer.Enabled = true;
                m_obTimer.Elapsed += new ElapsedEventHandler(this.OnTimerElapsed);
                m_bInited = true;
            }            
        }

        public void UnInit()
        {
            m_obTimer.Enabled = false;
            m_obTimer.Elapsed -= new ElapsedEventHandler(this.OnTimerElapsed);
            // Registered events are dropped along with the list. Each must call ResetTimer to be
            // added again after a later Init.
            m_timers.Clear();
            m_bInited = false;
        }

        /// <summary>
        /// Null and duplicate events are ignored, so each event appears in the list at most once.
        /// </summary>
        public void AddTimerObserver(TimerEvent ev)
        {
            if (m_bInited == false)
            {
                return;
            }

            if (ev != null && m_timers.Contains(ev) == false)
            {
                lock (m_timers)
                {
                    m_timers.Add(ev);
                }
            }
        }

        public void RemoveTimerObserver(TimerEvent ev)
        {
            if (m_bInited == false)
            {
                return;
            }

            if (ev != null && m_timers.Contains(ev) == true)
            {
                lock (m_timers)
                {
                    m_timers.Remove(ev);
                }
            }
        }

        public bool IsTimerEventExists(TimerEvent ev)
        {
            return m_timers.Contains(ev);
        }
        #endregion public methods

        #region Event handler

        private void OnTimerElapsed(System.Object sender, ElapsedEventArgs e)
        {            
            lock (m_timers)
            {
                // The comparison is strict and reads the current time for each event. An event due
                // exactly at that moment waits for the next tick.
                List<TimerEvent> notifyEvents = m_timers.FindAll(te => te.NextRunTime < DateTime.Now);

                //Send events
                foreach (TimerEvent te in notifyEvents)
                {
                    te.InternalNotify(sender, e);
                }

                //Remove notified events
                m_timers.RemoveAll((TimerEvent item) => { return item.ShouldRaised == false; });

                // DateEvent receives every tick while the list lock is still held.
                DateEvent.SharedInstance.TimerElapsed(sender, e);
            }
        }
        #endregion Event handler
    }

}
