using System;
using System.Runtime.InteropServices;

namespace NorveTor.Migration
{
    /// <summary>A job read from an old job file, with the engine object it was read from.</summary>
    public class MigratedJob : IDisposable
    {
        public bool IsValidJob { get; set; }
        public bool IsBackupJob { get; set; }
        public NorveTor.Models.Job Job { get; set; }
        public NBEngineLib.IJobData JobData { get; set; }

        /// <summary>Releases the engine object: a COM object through COM, a managed one by Dispose.</summary>
        public void Dispose()
        {
            if (JobData != null && Marshal.IsComObject(JobData))
            {
                Marshal.FinalReleaseComObject(JobData);
            }
            else
            {
                (JobData as IDisposable)?.Dispose();
            }
            JobData = null;
        }

        public override string ToString()
        {
            return string.Format("MigratedJob({0}, valid={1})", Job, IsValidJob);
        }
    }
}
