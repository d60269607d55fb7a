/*
 * Holds the option objects that backup, restore and sync jobs are built from, plus the two pieces
 * of logic among them. JobScheduleOption works out the next run by stepping day by day from the
 * last run and testing each day with a rule chosen by schedule type. The monthly rule is in
 * IsMonthlyRunDay. ProFeatureHelper collects the paid features a job uses as flags and checks them
 * against the cloud account's pro state. The other classes are plain containers whose constructors
 * create nested objects so these are not null on a new instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorveTor.Models
{
    public class ExtendJobTarget
    {
        public ExtendJobTarget()
        {
            OnlineServiceInfo = new OnlineServiceInfo();
        }

        public bool IsCopyBackup { get; set; }
        public OnlineTarget OnlineTarget { get; set; }
        public ServiceProtocol ServiceProtocol { get; set; }
        public OnlineServiceInfo OnlineServiceInfo { get; set; }
    }

    public class BackupOption
    {
        public BackupOption()
        {
            // New options start uncompressed; ProFeatureHelper counts compression as a paid
            // feature from Low upward.
            CompressLevel = CompressLevel.None;
        }

        public CompressLevel CompressLevel { get; set; }
        public bool IsArchive { get; set; }
        public bool IsNeedPassword { get; set; }
        public string Password { get; set; }
        public string OnlineUserEmail { get; set; }
    }

    public class RestoreOption : BackupOption
    {
        public ConflictOption ConflictOpt { get; set; }
    }

    public class SyncOption
    {
        public SyncType SyncType { get; set; }
        public SyncMode SyncMode { get; set; }
        public MonitoredTarget MonitoredTarget { get; set; }
    }

    public class ScheduleDaily
    {
        public DateTime StartTime { get; set; }
    }

    public class ScheduleWeekly
    {
        public DateTime StartTime { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
    }

    public class ScheduleMonthly
    {
        public ScheduleMonthly()
        {
            // The default week of the month, used only when MonthlyMode is not DayOfMonth.
            NthWeekOfMonth = WeekOfMonth.First;
        }

        public DateTime StartTime { get; set; }
        public MonthlyMode MonthlyMode { get; set; }
        /// <summary>The day of the month; -1 is the last day.</summary>
        public int NthDayOfMonth { get; set; }
        public WeekOfMonth NthWeekOfMonth { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
    }

    public class JobScheduleOption
    {
        public JobScheduleOption()
        {
            // A new schedule is manual, for which GetNextRunTime returns MinValue. The three
            // sub-schedules are created up front, so none is null when the schedule type is
            // changed later.
            ScheduleType = JobScheduleType.Manualy;
            Daily = new ScheduleDaily();
            Weekly = new ScheduleWeekly();
            Monthly = new ScheduleMonthly();
        }

        public JobScheduleType ScheduleType { get; set; }
        public ScheduleDaily Daily { get; set; }
        public ScheduleWeekly Weekly { get; set; }
        public ScheduleMonthly Monthly { get; set; }

        /// <summary>
        /// The first slot of a daily, weekly or monthly schedule after the last run (or, before the
        /// first run, the first slot at or after the start time); MinValue for other schedules.
        /// A slot missed while the program was off lies in the past, so the job runs at once.
        /// </summary>
        public DateTime GetNextRunTime(DateTime lastRunTime)
        {
            DateTime start;
            Func<DateTime, bool> isRunDay;
            switch (ScheduleType)
            {
                case JobScheduleType.Daily:
                    start = Daily.StartTime;
                    isRunDay = day => true;
                    break;
                case JobScheduleType.Weekly:
                    start = Weekly.StartTime;
                    isRunDay = day => day.DayOfWeek == Weekly.DayOfWeek;
                    break;
                case JobScheduleType.Monthly:
                    start = Monthly.StartTime;
                    isRunDay = IsMonthlyRunDay;
                    break;
                default:
                    return DateTime.MinValue;
            }
            // Before the first run, lastRunTime is below start, so after becomes one tick before
            // start and a slot exactly at start passes the strict test below. Example: daily at
            // 09:00 with a last run at 10:00 on some day; that day's 09:00 is not later than
            // after, so the next day's 09:00 is returned.
            DateTime after = lastRunTime >= start ? lastRunTime : start.AddTicks(-1);
            // The scan covers at most one year plus one day after after, which reaches any weekly
            // or monthly slot. The year check stops AddDays before it would pass
            // DateTime.MaxValue. If no slot is found, the method falls through to MinValue.
            for (DateTime day = after.Date; day.Year < DateTime.MaxValue.Year && day <= after.Date.AddYears(1); day = day.AddDays(1))
            {
                // Every slot uses the start's time of day; only the date changes.
                DateTime slot = day + start.TimeOfDay;
                if (slot > after && isRunDay(day))
                {
                    return slot;
                }
            }
            return DateTime.MinValue;
        }

        private bool IsMonthlyRunDay(DateTime day)
        {
            int daysInMonth = DateTime.DaysInMonth(day.Year, day.Month);
            if (Monthly.MonthlyMode == MonthlyMode.DayOfMonth)
            {
                // A day of 0 or less, or one beyond the month's end, falls on the last day. So 31
                // in a 30-day month runs on the 30th, and -1 runs on the last day of every month.
                int runDay = Monthly.NthDayOfMonth <= 0 || Monthly.NthDayOfMonth > daysInMonth ? daysInMonth : Monthly.NthDayOfMonth;
                return day.Day == runDay;
            }
            if (day.DayOfWeek != Monthly.DayOfWeek)
            {
                return false;
            }
            // Last means the final seven days of the month, so in a 30-day month days 24 to 30
            // qualify. Otherwise the week index is computed: days 1–7 give 1 and days 8–14 give 2,
            // and day 15 gives 14/7+1 = 3. The index is compared with the enum's integer value.
            return Monthly.NthWeekOfMonth == WeekOfMonth.Last ? day.Day + 7 > daysInMonth : (day.Day - 1) / 7 + 1 == (int)Monthly.NthWeekOfMonth;
        }
    }

    /// <summary>The volume a source or target lies on.</summary>
    public class VolumeInfo
    {
        public string DiskDescription { get; set; }
        public DriveType DriveType { get; set; }
        public string ProviderName { get; set; }
        public string VolumeName { get; set; }
        public string VolumeSerialNumber { get; set; }
    }

    public class BackupSource : VolumeInfo
    {
        public BackupSource()
        {
            SourceFilter = MediaType.All;
        }

        public string SourcePath { get; set; }
        public MediaType SourceFilter { get; set; }
    }

    public class SyncSource : VolumeInfo
    {
    }

    public class DriveItem
    {
        public bool isChecked { get; set; }
        public string Label { get; set; }
        public string Letter { get; set; }
        public string FileSystem { get; set; }
        public bool IsSystem { get; set; }
        public long TotalSize { get; set; }
        public long UsedSpace { get; set; }
        public long StartSector { get; set; }
        public long NumofSectors { get; set; }
    }

    public class RestoreFile
    {
        public string FilePath { get; set; }
        public string RelatedPath { get; set; }
        public long FileSize { get; set; }
        public DateTime ModifiedTimeUTC { get; set; }
        public DateTime CreateTimeUTC { get; set; }
    }

    /// <summary>The files the last backup run wrote: its name, its .nbix catalogue.</summary>
    public class LastBackupFile
    {
        public string GUID { get; set; }
        public string Name { get; set; }
        public string NbixName { get; set; }
        public string NbixFilePath { get; set; }
    }

    public class OnlineServiceInfo
    {
        public string Host { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string BaseAddressAbsoluteUri { get; set; }
        public string RootDirectory { get; set; }
        public string WebDavCustomTypeName { get; set; }
        public long UsedSpace { get; set; }
        public long TotalSpace { get; set; }
    }

    public class CloudUser
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long UsedSpace { get; set; }
        public long CapacitySpace { get; set; }
    }

    /// <summary>A backup job and the backups (restore points) made by it.</summary>
    public class RestorePoint
    {
        public RestorePoint()
        {
            RestorePointList = new List<BackupJob>();
        }

        public BackupJob BackupJob { get; set; }
        public IList<BackupJob> RestorePointList { get; private set; }
    }

    /// <summary>
    /// Pro features (timed or continuous schedules, a NAS target, compression, a password) need a
    /// subscription that enables them.
    /// </summary>
    public static class ProFeatureHelper
    {
        /// <summary>
        /// Only backup jobs add NAS, compression and password flags. Backup and sync jobs add one
        /// flag for a daily, weekly, monthly or continuous schedule. A manual schedule, and any
        /// other job type, add nothing.
        /// </summary>
        private static ProFeature GetProFeatures(Job job)
        {
            ProFeature features = ProFeature.FeatureNone;
            JobScheduleOption schedule = null;
            var backupJob = job as BackupJob;
            if (backupJob != null)
            {
                schedule = backupJob.JobScheduleOption;
                if (backupJob.JobTarget == JobTarget.LocalNetworkStorage)
                {
                    features |= ProFeature.FeatureNas;
                }
                // Relies on CompressLevel's ordering, so every level from Low upward counts as
                // compression.
                if (backupJob.Option.CompressLevel >= CompressLevel.Low)
                {
                    features |= ProFeature.FeatureCompress;
                }
                if (backupJob.Option.IsNeedPassword)
                {
                    features |= ProFeature.FeaturePassword;
                }
            }
            var syncJob = job as SyncJob;
            if (syncJob != null)
            {
                schedule = syncJob.JobScheduleOption;
            }
            if (schedule != null)
            {
                switch (schedule.ScheduleType)
                {
                    case JobScheduleType.Daily:
                        features |= ProFeature.FeatureDaily;
                        break;
                    case JobScheduleType.Weekly:
                        features |= ProFeature.FeatureWeekly;
                        break;
                    case JobScheduleType.Monthly:
                        features |= ProFeature.FeatureMonthly;
                        break;
                    case JobScheduleType.Continuously:
                        features |= ProFeature.FeatureContinuously;
                        break;
                }
            }
            return features;
        }

        public static bool IsProFeatureOutOfDate(Job job)
        {
            // True when the job uses any pro feature while the cloud account has pro features off.
            // A job using no such feature is never out of date.
            return GetProFeatures(job) != ProFeature.FeatureNone && !DataManager.MyCloudInstance.IsProFeatureEnable;
        }
    }
}
