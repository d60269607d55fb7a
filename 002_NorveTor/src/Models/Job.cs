/*
 * Defines the abstract job that backup, sync, restore, mobile backup and drive backup jobs derive
 * from. The XmlInclude list lets a Job-typed member be written and read back as any of those five
 * types. Saved members carry identity, times and old-format data, while the XmlIgnore members hold
 * state that exists only at runtime.
 */
using System;
using System.Xml.Serialization;
using NorveTor.Error;

namespace NorveTor.Models
{
    /// <summary>
    /// The data every job is. Jobs are kept as XML (JobLoader); runtime members are not saved.
    /// </summary>
    [XmlInclude(typeof(BackupJob))]
    [XmlInclude(typeof(SyncJob))]
    [XmlInclude(typeof(RestoreJob))]
    [XmlInclude(typeof(MobileBackupJob))]
    [XmlInclude(typeof(DriveBackupJob))]
    public abstract class Job
    {
        protected Job()
        {
            // Error is set here and is never read from XML, so every constructed job has a
            // non-null error object.
            Error = new JobError();
        }

        public string JobID { get; set; }
        public string JobName { get; set; }

        [XmlIgnore]
        public abstract JobType Type { get; }

        public DateTime CreatedTime { get; set; }
        public DateTime LastRunTime { get; set; }
        public bool IsActived { get; set; }
        public bool IsOldFormatVersion { get; set; }
        public int OldVersionNumber { get; set; }
        public string OldDescription { get; set; }
        public bool IsDriveBackup { get; set; }

        [XmlIgnore]
        public bool IsDeleted { get; set; }
        [XmlIgnore]
        public bool IsLicenseLimited { get; set; }
        [XmlIgnore]
        public JobError Error { get; set; }
        [XmlIgnore]
        public IJobStatus JobStatus { get; set; }
        [XmlIgnore]
        public string JobFilePath { get; set; }

        public static Job CreateNewJob(JobType type)
        {
            Job job;
            switch (type)
            {
                case JobType.Backup:
                    job = new BackupJob();
                    break;
                case JobType.Sync:
                    job = new SyncJob();
                    break;
                case JobType.Restore:
                    job = new RestoreJob();
                    break;
                case JobType.MobileBackup:
                    job = new MobileBackupJob();
                    break;
                case JobType.DriveBackup:
                    job = new DriveBackupJob();
                    break;
                default:
                    // A type with no case here throws instead of producing a null job.
                    throw new ArgumentOutOfRangeException("type");
            }
            // Each new job gets a fresh GUID as its id. LastRunTime MinValue means the job has
            // never run; GetNextRunTime treats that as before the schedule start, so the slot at
            // the start time itself can be the first run.
            job.JobID = Guid.NewGuid().ToString();
            job.CreatedTime = DateTime.Now;
            job.LastRunTime = DateTime.MinValue;
            job.IsActived = true;
            return job;
        }

        public override string ToString()
        {
            return string.Format("{0}({1})", JobName, JobID);
        }
    }

    /// <summary>
    /// Carries the job whose status changed; the job is fixed when the event arguments are built.
    /// </summary>
    public class JobStatusChangedEventArgs : EventArgs
    {
        public JobStatusChangedEventArgs(Job job)
        {
            Job = job;
        }

        public Job Job { get; private set; }
    }
}
