/*
 * Polls sensapi's IsNetworkAlive every two seconds from construction onward, regardless of
 * subscribers, and publishes a NetworkEventArgs when the alive state flips. A change to online is
 * sent only after the cloud service answers CheckMaintenanceMode; a change to offline is sent
 * immediately. Static helpers run the same check on demand, and IsNetworkReady adds short retries.
 */
using Alphaleonis.Win32.Filesystem;
using NorveTor.Cloud;
using BackItUp.NLogger;
using Utilities.WindowsAPI;
using System;
using System.Runtime.InteropServices;
using System.Timers;

namespace NorveTor.Event
{
    public class NetworkEventArgs : EventArgs
    {
        public bool Alive { get; protected set; }
        public NetworkEventArgs(bool alive)
        {
            Alive = alive;
        }
    }

    public class NetworkEvent : Event
    {
        [DllImport("sensapi.dll")]
        private static extern bool IsNetworkAlive(out int connectionDescription);

        private System.Timers.Timer _timer;
        private const double DETECT_INTERVAL = 1000.0 * 2;
        private static NetworkEvent _instance = null;

        public static NetworkEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new NetworkEvent();
                }
                return _instance;
            }
        }

        /// <summary>
        /// This empty override keeps the base from reacting to subscriber changes, so the timer
        /// keeps running even with no subscribers.
        /// </summary>
        protected override void OnActive(bool active)
        {
        }

        /// <summary>
        /// The default arguments report offline, so first subscribers get Alive false until a check
        /// sees the network up.
        /// </summary>
        private NetworkEvent():base(new NetworkEventArgs(false))
        {
            _timer = new System.Timers.Timer(DETECT_INTERVAL);
            // A one-shot timer that is re-enabled in the finally block below, so checks never
            // overlap and each one starts two seconds after the previous one ended.
            _timer.AutoReset = false;
            _timer.Elapsed += new ElapsedEventHandler(OnTimer);
            _timer.Start();
        }


        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            _timer.Enabled = false;
            try
            {
                int description;
                bool cur = IsNetworkAlive(out description);
                var lastErrCode = Kernel32API.GetLastError();
                // A nonzero last error makes the result untrusted, so the reading is logged and
                // dropped.
                if (lastErrCode == 0)
                {
                    // The cast holds because only NetworkEventArgs are ever stored as the last
                    // arguments.
                    if ((LastEventArgs as NetworkEventArgs).Alive != cur)
                    {
                        LogHelper.UILogger.DebugFormat("====IsNetworkAlive, CurrentAlive=[{0}], ConnectionDescription=[{1}], LastError=[{2}]", cur, description, lastErrCode);
                        if (cur)
                        {
                            int curMode = 0;
                            var cloudState = DataManager.MyCloudInstance.CheckMaintenanceMode(out curMode);
                            // When the cloud does not respond, nothing is sent and the stored
                            // state stays offline, so the next tick tries again.
                            if (cloudState != CloudServiceState.NotResponse)//先确认云服务是否可用
                            {
                                Send(new NetworkEventArgs(true));
                            }
                        }
                        else
                        {
                            Send(new NetworkEventArgs(false));
                        }
                    }
                }
                else
                {
                    LogHelper.UILogger.InfoFormat("====IsNetworkAlive, CurrentAlive=[{0}], ConnectionDescription=[{1}], LastError=[{2}]", cur, description, lastErrCode);
                    LogHelper.UILogger.Info("****GetLasetError() is not 0, ignorent this network check!");
                }

            }
            catch (Exception ex)
            {
                LogHelper.UILogger.Error("====Network check failed", ex);
            }
            finally
            {
                _timer.Enabled = true;
            }
        }



        /// <summary>
        /// Returns true when the network is alive and the cloud responds; needRetry is true only
        /// when the network is alive but the cloud state is NotResponse.
        /// </summary>
        public static bool ForceCheckAlive(out bool needRetry)
        {
            int description;
            if (IsNetworkAlive(out description))
            {
                int curMode = 0;
                var cloudState = DataManager.MyCloudInstance.CheckMaintenanceMode(out curMode);
                if (cloudState == CloudServiceState.NotResponse)//先确认云服务是否可用
                {
                    needRetry = true;
                    return false;
                }
                else
                {
                    needRetry = false;
                    return true;
                }
            }
            else
            {
                needRetry = false;
                return false;
            }
        }

        /// <summary>
        /// Example: if IsNetworkAlive fails and ForceCheckAlive also sees no network, it returns
        /// false at once. If the network is up but the cloud never responds, ForceCheckAlive runs
        /// three times with 100 ms sleeps, retryCount reaches 3, and false is returned.
        /// </summary>
        public static bool IsNetworkReady()
        {
            LogHelper.DefaultLogger.Debug("IsNetworkReady Enter");
            bool networkUp = false;
            int description;
            if (IsNetworkAlive(out description))
            {
                networkUp = true;
            }
            else
            {
                int retryCount = 0;
                while (true)
                {
                    bool needRetry = false;
                    if (ForceCheckAlive(out needRetry))
                    {
                        networkUp = true;
                        break;
                    }
                    else
                    {
                        if (!needRetry)
                        {
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(100);
                            retryCount++;
                            LogHelper.DefaultLogger.DebugFormat("ForceCheckAlive retryCount=[{0}]", retryCount);
                            if (retryCount >= 3)
                                break;
                        }
                    }
                }
            }
            LogHelper.DefaultLogger.DebugFormat("IsNetworkReady Leave, [{0}]", networkUp);
            return networkUp;
        }

    }
}
