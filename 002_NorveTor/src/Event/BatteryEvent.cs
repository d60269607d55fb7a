/*
 * Polls the first Win32_Battery instance through WMI every 15 seconds while the event has
 * subscribers, and publishes a BatteryEventArgs only when the status or charge reading changes.
 * Activation from the base Event starts the timer, with one immediate read when the timer was not
 * running; deactivation stops it. Each reading goes through the static DetectBattery, whose
 * failures yield no event rather than an exception. Comparison against LastEventArgs suppresses
 * repeats.
 */
using NorveTor.Event;
using BackItUp.NLogger;
using System;
using System.Management;
using System.Timers;

namespace NorveTor.Event
{
    /// <summary>
    /// Wraps one raw WMI reading; the raw fields are kept so Equal can compare the next reading
    /// exactly instead of through the derived values.
    /// </summary>
    public class BatteryEventArgs : EventArgs
    {
        private UInt16 _status;
        private UInt16 _remain;

        public bool Plugged { get; protected set; }
        public float Remain { get; protected set; }
        public bool HasBattery { get; protected set; }

        public BatteryEventArgs(UInt16 status, UInt16 remain)
        {
            _status = status;
            _remain = remain;
            // Status 1 counts as unplugged, and any other value, including 0, counts as plugged
            // in.
            Plugged = _status != 0x01;
            // The charge percentage becomes a fraction: 85 gives 0.85.
            Remain = _remain / 100.0f;
            // 0 is also what DetectBattery reports when it could not read a status, so that case
            // reads as no battery.
            HasBattery = _status != 0x00;
        }

        public bool Equal(UInt16 status, UInt16 remain)
        {
            return (status == _status) && (remain == _remain);
        }
    }

    public class BatteryEvent : Event
    {
        private System.Timers.Timer _timer;
        private const double DETECT_INTERVAL = 1000.0 * 15;
        private static BatteryEvent _instance = null;
        private ManagementClass _mc;

        public static BatteryEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new BatteryEvent();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Runs from the base Event when the first handler is added (true) or the last one is
        /// removed (false).
        /// </summary>
        protected override void OnActive(bool active)
        {
            if (active)
            {
                if (!_timer.Enabled)
                {
                    // Reads once straight away so a new subscriber need not wait a full interval;
                    // this is skipped when the timer is already running.
                    DetectBattery();
                }
                _timer.Start();
            }
            else
            {
                _timer.Stop();
            }
        }

        private BatteryEvent()
        {
            try
            {
                // If WMI setup fails, _mc stays null and every later detection returns false, so
                // no battery event is ever sent.
                _mc = new ManagementClass("Win32_Battery");
            }
            catch (Exception e)
            {
                BackItUp.NLogger.LogHelper.DefaultLogger.Error("new ManagementClass(Win32_Battery) Ex", e);
            }
            _timer = new System.Timers.Timer(DETECT_INTERVAL);
            _timer.AutoReset = true;
            _timer.Elapsed += new ElapsedEventHandler(OnTimer);
        }


        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            DetectBattery();
        }

        private void DetectBattery()
        {
            try
            {
                UInt16 status;
                UInt16 remain;
                if (DetectBattery(_mc, out status, out remain))
                {
                    // Sends only when nothing was published yet or the raw status or charge
                    // differs from the last published reading.
                    BatteryEventArgs args = LastEventArgs as BatteryEventArgs;
                    if (args == null || !args.Equal(status, remain))
                    {
                        BatteryEventArgs e = new BatteryEventArgs(status, remain);
                        Send(e);
                    }
                }
            }
            catch (Exception ex)
            {
                BackItUp.NLogger.LogHelper.DefaultLogger.Debug("Detect Battery Ex", ex);
            }
        }

        /// <summary>
        /// Returns after the first battery instance, so only one battery is reported, and a missing
        /// or non-UInt16 property reads as 0. With a null mc, no instances or an exception, it
        /// returns false with both outputs set to 0.
        /// </summary>
        private static bool DetectBattery(ManagementClass mc, out UInt16 status, out UInt16 remain)
        {
            try
            {
                if (mc != null)
                {
                    ManagementObjectCollection c = mc.GetInstances();
                    if (c != null)
                    {
                        foreach (ManagementObject mo in c)
                        {
                            UInt16 s = 0;
                            UInt16 r = 0;
                            PropertyData pdStatus = mo.Properties["BatteryStatus"];
                            if (pdStatus != null && pdStatus.Type == CimType.UInt16)
                            {
                                s = (UInt16)pdStatus.Value;
                            }
                            PropertyData pdRemain = mo.Properties["EstimatedChargeRemaining"];
                            if (pdRemain != null && pdRemain.Type == CimType.UInt16)
                            {
                                r = (UInt16)pdRemain.Value;
                            }
                            status = s;
                            remain = r;
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.DefaultLogger.Debug("Detect Battery 2 Ex", e);
            }
            UInt16 x = 0;
            remain = x;
            status = x;
            return false;
        }
    }
}
