/*
 * Describes an addition to or removal from the job list by job ID, with an optional attached job.
 */
using NorveTor.Models;
using System;

namespace NorveTor.Event
{
    public delegate void JobListModifiedEventHandler(object sender, JobListModifiedEventArgs e);

    public class JobListModifiedEventArgs : EventArgs
    {
        public enum ModifyType
        {
            Add = 0,
            Remove ,
        }

        public JobListModifiedEventArgs(ModifyType type, string jobId)
        {
            Type = type;
            ModifiedJobID = jobId;
        }

        public ModifyType Type { get; set; }
        public string ModifiedJobID { get; set; }
        /// <summary>
        /// Not set by the constructor; it stays null unless assigned.
        /// </summary>
        public Job AttachedJob { get; set; }
    }
}
