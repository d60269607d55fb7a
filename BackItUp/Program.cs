using System;
using System.Linq;
using BackItUp.Infrastructure.NeroAPIWrapper;
using NorveTor;
using NorveTor.Migration;

namespace BackItUp
{
    /// <summary>
    /// The program's start without its window: asks the licence manager, starts the engine with
    /// its answers (the scheduler only runs while the licence is valid), runs the migration of
    /// earlier versions, lists the jobs and stops the engine at Enter or the end of input.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            NeroLicenseManager licence = NeroLicenseManager.Instance;
            bool isExpired = true;
            bool supportOnlineJob = false;
            bool supportWebDav = false;
            bool supportODD = false;
            try
            {
                licence.Init();
                isExpired = IsLicenseExpired(licence);
                supportOnlineJob = licence.IsVisibilityForOnlineStorageFeature();
                supportWebDav = licence.IsVisiableForWebDavFeature();
                supportODD = licence.IsVisibilityForODDUI();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Licence check failed: {0}", ex.Message);
            }
            bool supportScheduleBackup = !isExpired;
            const bool supportSnapshot = true;

            DataManager.GlobalInit(isExpired, supportOnlineJob, supportWebDav, supportODD, supportScheduleBackup, supportSnapshot);
            if (MigrationManager.IsNeedMigration())
            {
                var migration = new MigrationManager();
                migration.Init(supportOnlineJob, supportWebDav, supportODD, supportSnapshot);
                migration.Migrate();
            }

            var jobManager = DataManager.UIJobManagerInstance;
            var jobs = jobManager.BackupJobList.Cast<NorveTor.Models.Job>().Concat(jobManager.SyncJobList).Concat(jobManager.MobileBackupJobList).ToList();
            Console.WriteLine("Jobs loaded: {0}", jobs.Count);
            foreach (var job in jobs)
            {
                Console.WriteLine("  {0} {1}", job.Type, job);
            }
            Console.WriteLine(isExpired ? "The licence has expired: the scheduler does not run." : "The scheduler runs.");
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();

            DataManager.GlobalUninit();
            licence.Uninit();
            return 0;
        }

        /// <summary>
        /// The expiry check takes a WPF window; where WPF is missing (Mono) it cannot run, and the
        /// licence counts as expired, as the licence manager counts any failure.
        /// </summary>
        private static bool IsLicenseExpired(NeroLicenseManager licence)
        {
            try
            {
                return CheckExpiry(licence);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Licence expiry check not possible here: {0}", ex.GetType().Name);
                return true;
            }
        }

        private static bool CheckExpiry(NeroLicenseManager licence)
        {
            return licence.IsApplicationLicenseExpired(null);
        }
    }
}
