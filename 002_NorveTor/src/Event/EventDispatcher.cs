/*
 * Multiplexes handlers onto Event sources. For each source it keeps a list of handlers and
 * subscribes its own DispatchEvent to the source once, adding it with the first handler and
 * removing it with the last. It also relays dialog requests to ShowDialog subscribers and returns
 * the result they set.
 */
using NorveTor.Native;
using System;
using System.Collections.Generic;
using System.IO;

namespace NorveTor.Event
{
    public partial class EventDispatcher
    {
        public event EventHandler DispatchFinished;
        public event ShowDialogEventHandler ShowDialog;

        /// <summary>
        /// Maps each source Event to its distinct handlers; it is accessed under a lock on itself.
        /// </summary>
        private Dictionary<Event, List<EventHandler>> _dic = new Dictionary<Event, List<EventHandler>>();

        public EventDispatcher()
        {
        }

        public void addEventHandler(NorveTor.Event.Event e, EventHandler handler)
        {
            lock (_dic)
            {
                List<EventHandler> handlers;
                _dic.TryGetValue(e, out handlers);
                if (handlers == null)
                {
                    handlers = new List<EventHandler>();
                    handlers.Add(handler);
                    _dic.Add(e, handlers);
                    e.addEventHandler(DispatchEvent);
                }
                else if (handlers.Contains(handler))
                {
                    // A duplicate is not added, and because handler is set to null here, it gets
                    // no replay below.
                    handler = null;
                }
                else
                {
                    handlers.Add(handler);
                }
            }

            if (handler != null)
            {
                // Replays the source's last arguments to the new handler outside the lock.
                EventArgs args = e.LastEventArgs;
                if (args != null)
                {
                    handler(e, args);
                }
            }
        }

        /// <summary>
        /// Returns true only if the handler was registered; removing the last one unsubscribes
        /// DispatchEvent, which can deactivate the source.
        /// </summary>
        public bool removeEventHandler(NorveTor.Event.Event e, EventHandler handler)
        {
            lock (_dic)
            {
                List<EventHandler> handlers;
                _dic.TryGetValue(e, out handlers);
                if (handlers != null && handlers.Contains(handler))
                {
                    handlers.Remove(handler);
                    if (handlers.Count == 0)
                    {
                        e.removeEventHandler(DispatchEvent);
                        _dic.Remove(e);
                    }
                    return true;
                }
            }

            return false;
        }

        public ShowDialogResult OnShowDialog(object sender, ShowDialogEventArgs e)
        {
            if (ShowDialog != null)
            {
                ShowDialog(sender, e);
            }

            // With no subscribers, the initial ResultCode of e is returned.
            return e.ResultCode;
        }

        private bool IsFileSystemEvent(EventArgs e)
        {
            FileChangedEventArgs fe = e as FileChangedEventArgs;
            if (fe != null)
            {
                return fe.Type == FileChangedEventTypes.FileSystem;
            }

            return e is FileSystemEventArgs;
        }
    }
}
