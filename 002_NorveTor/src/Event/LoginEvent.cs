/*
 * Republishes notifications from DataManager.MyCloudInstance as LoginEventArgs that carry both the
 * notification and the cloud instance.
 */
using Alphaleonis.Win32.Filesystem;
using NorveTor.Cloud;
using BackItUp.NLogger;
using System;

namespace NorveTor.Event
{
    public class LoginEventArgs : EventArgs
    {
        public CloudNotifyEventArgs CloudEvent { get; protected set; }
        public IMyCloud CloudInstance { get; protected set; }

        public LoginEventArgs(CloudNotifyEventArgs evt, IMyCloud inst)
        {
            CloudEvent = evt;
            CloudInstance = inst;
        }
    }

    public class LoginEvent : Event
    {
        private static LoginEvent _instance = null;
        private LoginEvent()
        {
            // Subscribes once, when SharedInstance first creates the singleton; notifications
            // raised before that are not seen.
            DataManager.MyCloudInstance.Notify += OnCloudNotify;
        }

        private void OnCloudNotify(object sender, CloudNotifyEventArgs e)
        {
            // Reads MyCloudInstance at notification time, not the instance it subscribed to.
            Send(new LoginEventArgs(e, DataManager.MyCloudInstance));
        }

        public static LoginEvent SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new LoginEvent();
                }
                return _instance;
            }
        }
    }
}
