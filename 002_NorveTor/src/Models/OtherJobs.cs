/*
 * Defines the concrete sync, restore, mobile backup and drive backup jobs. Each reports its fixed
 * JobType and creates its nested option, source and list objects in its constructor, so a newly
 * built job has no null nested members.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorveTor.Models
{
    public class SyncJob : Job
    {
        /// <summary>
        /// Each side of a sync has its own path string and its own volume info.
        /// </summary>
        public SyncJob()
        {
            SyncOption = new SyncOption();
            LeftPathInfo = new SyncSource();
            RightPathInfo = new SyncSource();
            JobScheduleOption = new JobScheduleOption();
        }

        public override JobType Type
        {
            get { return JobType.Sync; }
        }

        public SyncOption SyncOption { get; set; }
        public string LeftPath { get; set; }
        public string RightPath { get; set; }
        public SyncSource LeftPathInfo { get; set; }
        public SyncSource RightPathInfo { get; set; }
        public JobScheduleOption JobScheduleOption { get; set; }

        /// <summary>
        /// Computed on every read from the schedule and LastRunTime, and never saved. It is
        /// MinValue for manual and continuous schedules.
        /// </summary>
        [XmlIgnore]
        public DateTime NextRunTime
        {
            get { return JobScheduleOption.GetNextRunTime(LastRunTime); }
        }
    }

    public class RestoreJob : Job
    {
        /// <summary>
        /// A restore starts with an empty file selection and an empty drive item, to be filled in
        /// before it runs.
        /// </summary>
        public RestoreJob()
        {
            ExtendJobTarget = new ExtendJobTarget();
            RestoreOption = new RestoreOption();
            SelectedDriveItem = new DriveItem();
            SelectedFileList = new List<RestoreFile>();
        }

        public override JobType Type
        {
            get { return JobType.Restore; }
        }

        public JobTarget JobTarget { get; set; }
        public ExtendJobTarget ExtendJobTarget { get; set; }
        public RestoreOption RestoreOption { get; set; }
        /// <summary>Where the files go; empty means back to their original places.</summary>
        public string TargetPath { get; set; }
        /// <summary>The folder that holds the backup data.</summary>
        public string BackupTarget { get; set; }
        public string BackupJobID { get; set; }
        public string BackupArchivePath { get; set; }
        public string NbiFilePath { get; set; }
        public string NbixFilePath { get; set; }
        public DriveItem SelectedDriveItem { get; set; }
        public List<RestoreFile> SelectedFileList { get; set; }
    }

    public class MobileBackupJob : Job
    {
        /// <summary>
        /// Carries no data beyond the common job members.
        /// </summary>
        public override JobType Type
        {
            get { return JobType.MobileBackup; }
        }
    }

    public class DriveBackupJob : Job
    {
        public DriveBackupJob()
        {
            DriveList = new List<DriveItem>();
            Option = new BackupOption();
            SourceList = new List<BackupSource>();
        }

        public override JobType Type
        {
            get { return JobType.DriveBackup; }
        }

        public List<DriveItem> DriveList { get; set; }
        public BackupOption Option { get; set; }
        public List<BackupSource> SourceList { get; set; }
        public string TargetPath { get; set; }
    }
}
