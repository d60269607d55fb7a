/*
 * Forwards an event raised by an Event source to the handlers registered for it. Senders that are
 * not an Event, or that have no handlers, are ignored.
 */
using System;
using System.Collections.Generic;
using BackItUp.NLogger;

namespace NorveTor.Event
{
    public partial class EventDispatcher
    {
        /// <summary>
        /// Hands an event of a source on to this dispatcher's handlers of that source, outside the
        /// lock, then raises DispatchFinished.
        /// </summary>
        private void DispatchEvent(object sender, EventArgs e)
        {
            var source = sender as Event;
            List<EventHandler> handlers = null;
            lock (_dic)
            {
                List<EventHandler> registered;
                if (source != null && _dic.TryGetValue(source, out registered))
                {
                    // Handlers are copied under the lock so they run outside it. A handler may
                    // then register or unregister without altering the list being iterated.
                    handlers = new List<EventHandler>(registered);
                }
            }
            if (handlers == null)
            {
                return;
            }
            // File-system events are not logged, as they can arrive in large numbers.
            if (!IsFileSystemEvent(e))
            {
                LogHelper.DefaultLogger.DebugFormat("DispatchEvent {0} {1}", sender.GetType().Name, e.GetType().Name);
            }
            foreach (EventHandler handler in handlers)
            {
                handler(sender, e);
            }
            DispatchFinished?.Invoke(sender, e);
        }
    }
}
