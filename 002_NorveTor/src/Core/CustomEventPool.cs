/*
 * Subscribes once to SystemEvents and turns each session-ending or power-mode change into a
 * CustomEvent carrying the event name, the local time and the system's reason or mode. Init and
 * Uninit are paired through a flag, so repeated calls neither subscribe twice nor remove handlers
 * that were never added.
 */
using System;
using Microsoft.Win32;

namespace NorveTor.Core
{
    /// <summary>
    /// Re-publishes the system's session-ending and power-mode events as CustomEvent. Uninit is
    /// called at shutdown by hand, as the system does not notify this then.
    /// </summary>
    public class CustomEventPool
    {
        private static readonly CustomEventPool instance = new CustomEventPool();
        /// <summary>
        /// Not synchronised; it only keeps repeated Init or Uninit calls on one thread from
        /// doubling or undoing subscriptions.
        /// </summary>
        private bool _isInited;

        public event CustomEventHandler CustomEvent;

        public static CustomEventPool Instance
        {
            get { return instance; }
        }

        public void Init()
        {
            if (_isInited)
            {
                return;
            }
            // SystemEvents is static and keeps these handlers, and with them the singleton,
            // subscribed until Uninit.
            SystemEvents.SessionEnding += OnSessionEnding;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _isInited = true;
        }

        public void Uninit()
        {
            if (!_isInited)
            {
                return;
            }
            SystemEvents.SessionEnding -= OnSessionEnding;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            _isInited = false;
        }

        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            Publish("SessionEnding", e.Reason);
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            Publish("PowerModeChanged", e.Mode);
        }

        private void Publish(string eventName, object data)
        {
            // With no subscribers nothing happens; handlers run synchronously on the thread that
            // SystemEvents raises the event on.
            CustomEvent?.Invoke(this, new CustomEventArgs { utility = new CustomEventUtility { EventName = eventName, Time = DateTime.Now, Data = data } });
        }

        /// <summary>
        /// Payload of one published system event: Data holds the SessionEndReasons or PowerModes
        /// value.
        /// </summary>
        public class CustomEventUtility
        {
            public string EventName { get; set; }
            public DateTime Time { get; set; }
            public object Data { get; set; }
        }
    }
}
