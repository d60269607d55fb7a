/*
 * Defines file change arguments and a per-IndexingTask event source whose public Send accepts only
 * FileChangedEventArgs.
 */
using NorveTor.Indexing;
using System;

namespace NorveTor.Event
{
    public class FileChangedEventArgs : EventArgs
    {
        public FileChangedEventTypes Type { get; protected set; }
        /// <summary>
        /// Carries the underlying arguments, whose kind is given by Type.
        /// </summary>
        public EventArgs Args { get; protected set; }

        public FileChangedEventArgs(FileChangedEventTypes type, EventArgs args)
        {
            Type = type;
            Args = args;
        }
    }

    public class FileOutsideClosedEventArgs : EventArgs
    {
        public string FullName { get; protected set; }

        public FileOutsideClosedEventArgs(string fullName)
        {
            FullName = fullName;
        }
    }

    public class FileChangedEvent : Event
    {
        public IndexingTask Task { get; protected set; }

        /// <summary>
        /// Not a singleton: each instance is bound to the task passed in here.
        /// </summary>
        public FileChangedEvent(IndexingTask task)
        {
            Task = task;
        }

        public void Send(FileChangedEventArgs e)
        {
            base.Send(e);
        }
    }
}
