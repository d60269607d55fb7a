/*
 * Base publisher for single-source events. It keeps a multicast handler and the last sent
 * arguments, replays those arguments to each newly added handler, and calls OnActive when the
 * handler list goes from empty to non-empty or back.
 */
using System;

namespace NorveTor.Event
{ 
    public class Event
    {
        private EventHandler _handlers;

        private EventArgs _lastEventArgs;
        
        protected Event()
        {
            _lastEventArgs = null;
        }

        /// <summary>
        /// Lets a subclass start with a known state that new handlers receive at once.
        /// </summary>
        protected Event(EventArgs defaultEventArgs)
        {
            _lastEventArgs = defaultEventArgs;
        }

        virtual public EventArgs LastEventArgs
        {
            get { return _lastEventArgs; }
        }

        protected void Send(EventArgs args)
        {
            // Stored before invoking, so handlers that read LastEventArgs see this event.
            _lastEventArgs = args;
            if (_handlers != null)
            {
                _handlers(this, args); 
            }
        }

        protected virtual void OnActive(bool active)
        {
        }

        public void addEventHandler(EventHandler handler)
        {
            if (_handlers == null)
            {
                OnActive(true);
            }

            _handlers += handler;

            if (_lastEventArgs != null)
            {
                // invoke after register for the first time
                handler(this, _lastEventArgs); 
            }
        }

        public void removeEventHandler(EventHandler handler)
        {
            _handlers -= handler;

            if (_handlers == null)
            {
                OnActive(false);
            }
        }
    }
}
