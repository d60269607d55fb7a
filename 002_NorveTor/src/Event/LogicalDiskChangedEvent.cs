/*
 * Forwards logical disk events from DeviceController.Instance, unchanged, through the base Event.
 */
using DeviceManage;
using DeviceManage.Helper;

namespace NorveTor.Event
{
    public class LogicalDiskChangedEvent : Event
    {
        private LogicalDiskChangedEvent()
        {
            DeviceController.Instance.LogicalDiskEventHandler += Instance_LogicalDiskEventHandler;
        }

        private void Instance_LogicalDiskEventHandler(object sender, LogicalDiskEventArgs e)
        {
            Send(e);
        }

        public static LogicalDiskChangedEvent SharedInstance
        {
            get
            {
                return Nested.instance;
            }
        }

        ~LogicalDiskChangedEvent()
        {
            DeviceController.Instance.LogicalDiskEventHandler -= Instance_LogicalDiskEventHandler;
        }

        /// <summary>
        /// The static constructor of this nested class creates the instance on the first
        /// SharedInstance access, and CLR type initialization runs it only once across threads.
        /// </summary>
        class Nested
        {
            internal static readonly LogicalDiskChangedEvent instance;

            static Nested()
            {
                instance = new LogicalDiskChangedEvent();
            }
        }
    }
}
