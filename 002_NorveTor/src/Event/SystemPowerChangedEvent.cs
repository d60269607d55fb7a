/*
 * Republishes Windows power-mode changes from Microsoft.Win32.SystemEvents.PowerModeChanged as
 * SystemPowerChangedEventArgs through the Send method of the Event base. A single lazily created
 * instance does the subscribing, inside its private constructor. Power events are therefore
 * forwarded only after SharedInstance has been read at least once.
 */
using System;
using Microsoft.Win32;
using BackItUp.NLogger;

namespace NorveTor.Event
{
    public class SystemPowerChangedEventArgs : System.EventArgs
    {
        public PowerModes PowerMode { get; protected set; }
        public System.DateTime occurTime { get; protected set; }

        public SystemPowerChangedEventArgs(PowerModes mode, System.DateTime dtOccur)
        {
            PowerMode = mode;
            occurTime = dtOccur;
        }
    }

    class SystemPowerChangedEvent : Event
    {
        private static SystemPowerChangedEvent _instance = null;

        /// <summary>
        /// Lazy creation without a lock, so the first reads are not guarded against running on two
        /// threads at once.
        /// </summary>
        public static SystemPowerChangedEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new SystemPowerChangedEvent();
                }
                return _instance;
            }
        }


        private System.DateTime dtLast = System.DateTime.Now;

        private SystemPowerChangedEvent()
            : base(null)
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        }
        ~SystemPowerChangedEvent()
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= new Microsoft.Win32.PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
        }

        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            LogHelper.DefaultLogger.DebugFormat("SystemEvents_PowerModeChanged, Mode={0}", e.Mode);
            // The timestamp is taken when this handler runs, not from the system event arguments.
            SystemPowerChangedEventArgs sp = new SystemPowerChangedEventArgs(e.Mode, DateTime.Now);
            Send(sp);
        }
    }
}
