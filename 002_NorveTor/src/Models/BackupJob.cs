/*
 * Backup job model holding the target kind and path, options, sources, schedule and cloud user,
 * plus a computed next run time and a check that the target can be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NorveTor.Models
{
    public partial class BackupJob
    {
    }

    public partial class BackupJob : Job
    {
        /// <summary>
        /// Every nested object starts non-null, so its members can be read without null checks;
        /// TargetPath stays null and JobTarget takes the enum's default value.
        /// </summary>
        public BackupJob()
        {
            ExtendJobTarget = new ExtendJobTarget();
            Option = new BackupOption();
            SourceList = new List<BackupSource>();
            JobScheduleOption = new JobScheduleOption();
            LastBackupFile = new LastBackupFile();
            CloudUser = new CloudUser();
            TargetPathInfo = new VolumeInfo();
            MinorVersion = string.Empty;
        }

        public override JobType Type
        {
            get { return JobType.Backup; }
        }

        public JobTarget JobTarget { get; set; }
        public ExtendJobTarget ExtendJobTarget { get; set; }
        public BackupOption Option { get; set; }
        public string TargetPath { get; set; }
        public VolumeInfo TargetPathInfo { get; set; }
        public List<BackupSource> SourceList { get; set; }
        public JobScheduleOption JobScheduleOption { get; set; }
        public LastBackupFile LastBackupFile { get; set; }
        public CloudUser CloudUser { get; set; }
        public int Version { get; set; }
        public string MinorVersion { get; set; }

        /// <summary>When the schedule runs the job next; MinValue when it runs by no timer.</summary>
        [System.Xml.Serialization.XmlIgnore]
        public DateTime NextRunTime
        {
            // Recomputed on every read from LastRunTime; XmlIgnore keeps it out of XML
            // serialization.
            get { return JobScheduleOption.GetNextRunTime(LastRunTime); }
        }

        /// <summary>
        /// Whether the target can be reached now: online targets always, an optical drive when it
        /// exists, a folder when it exists or can be created.
        /// </summary>
        public static bool IsTargetAccessible(BackupJob job)
        {
            if (job.JobTarget == JobTarget.Online)
            {
                return true;
            }
            if (string.IsNullOrEmpty(job.TargetPath))
            {
                return false;
            }
            try
            {
                if (job.JobTarget == JobTarget.OpticalDisk)
                {
                    // Only the drive root is checked: a TargetPath of E:\Backup checks E:\.
                    return Directory.Exists(Path.GetPathRoot(job.TargetPath));
                }
                if (!Directory.Exists(job.TargetPath))
                {
                    // A missing folder is created here, so this check has the side effect of
                    // creating the target directory.
                    Directory.CreateDirectory(job.TargetPath);
                }
                return true;
            }
            catch (Exception)
            {
                // Any exception, such as an invalid path or denied access, counts as inaccessible.
                return false;
            }
        }
    }
}
