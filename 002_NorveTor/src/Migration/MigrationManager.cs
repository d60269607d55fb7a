/*
 * Runs an ordered sequence of migration steps that bring data from an older installation's
 * application data into this one. Init fills the list of steps, and Migrate walks it on the
 * calling thread, raising MigrationEventHandler before and after each step. Cancel, which takes
 * the same lock, stops the run. The list doubles as the lock object guarding _curItem.
 * IsNeedMigration is a static check made beforehand, and the persisted JobMigratedFlagNew setting
 * keeps a finished migration from being offered again.
 */
using System.Collections.Generic;
using BackItUp.NLogger;
using Utilities;
using Utilities.Generation;

namespace NorveTor.Migration
{
    public class MigrationManager
    {
        private IList<BaseMigration> migrationContentList = new List<BaseMigration>();

        protected bool _isCancel = false;
        protected BaseMigration _curItem = null;

        public event JobMigrationEventHandler MigrationEventHandler = null;

        /// <summary>
        /// Each call appends the steps again, so calling Init twice would make Migrate run them
        /// twice. Always returns true.
        /// </summary>
        public bool Init(bool isSupportOnlineJob, bool isSupportWebDav, bool isSupportODD, bool isSupportSnapshot)
        {
            LogManager.DefaultLogger.Debug("MigrationManager Init()");

            lock (migrationContentList)
            {
                // The cloud account comes first, so that migrated online jobs find it.
                if (isSupportOnlineJob)
                {
                    migrationContentList.Add(new CloudMigration());
                }
                migrationContentList.Add(new GenerationMigration(isSupportOnlineJob, isSupportWebDav, isSupportODD, isSupportSnapshot));
                migrationContentList.Add(new JobMigration());
                migrationContentList.Add(new RestorePointMigration());
            }

            return true;
        }

        /// <summary>
        /// Returns false at once under the store strategy. Otherwise migration is needed only while
        /// JobMigratedFlagNew is unset and at least one old data folder exists: the main one, a
        /// previous-version folder or another old folder. When none exists, the flag is set, so
        /// later calls stop early.
        /// </summary>
        public static bool IsNeedMigration()
        {
            if (GenerationManager.Instance.IsWindowsStoreStrategy)
                return false;

            string path = BaseMigration.GetOldAppDataFolder();
            if (Alphaleonis.Win32.Filesystem.Directory.Exists(path) && !AppSettings.Instance.GetBoolean("JobMigratedFlagNew", false))
                return true;

            if (!AppSettings.Instance.GetBoolean("JobMigratedFlagNew", false))
            {
                IList<string> paths = BaseMigration.GetPriviousVersionAppDataFolders();
                foreach (string pos in paths)
                {
                    if (!string.IsNullOrEmpty(pos) && Alphaleonis.Win32.Filesystem.Directory.Exists(pos))
                        return true;
                }

                IList<string> oldpaths = BaseMigration.GetOldAppDataFolders();
                foreach (string pos in oldpaths)
                {
                    if (!string.IsNullOrEmpty(pos) && Alphaleonis.Win32.Filesystem.Directory.Exists(pos))
                        return true;
                }
            }

            if (!Alphaleonis.Win32.Filesystem.Directory.Exists(path) && !AppSettings.Instance.GetBoolean("JobMigratedFlagNew", false))
            {
                AppSettings.Instance.SetSetting("JobMigratedFlagNew", true);
            }

            return false;
        }

        /// <summary>
        /// Sets the flag and forwards Cancel to the step now running. A step not yet started is
        /// never begun, because Migrate checks the flag right after publishing _curItem.
        /// </summary>
        public bool Cancel()
        {
            lock (migrationContentList)
            {
                _isCancel = true;
                if (_curItem != null)
                {
                    _curItem.Cancel();
                }
            }
            return true;
        }

        public void Migrate()
        {
            LogManager.DefaultLogger.Debug("MigrationManager Migrate()");

            foreach (BaseMigration item in migrationContentList)
            {
                JobMigrationEventArgs eventArgs = new JobMigrationEventArgs() { content = item.MigrationContent, IsStart = true };
                if (MigrationEventHandler != null)
                    MigrationEventHandler(this, eventArgs);

                lock (migrationContentList)
                {
                    _curItem = item;
                }
                // The check follows the start event, so on cancel, listeners receive a start event
                // for this step with no matching end event.
                if (_isCancel)
                    break;

                item.Migrate();

                lock (migrationContentList)
                {
                    _curItem = null;
                }
                JobMigrationEventArgs eventArgs1 = new JobMigrationEventArgs() { content = item.MigrationContent, IsStart = false };
                if (MigrationEventHandler != null)
                    MigrationEventHandler(this, eventArgs1);
            }

            // A cancelled run leaves the flag unset, so IsNeedMigration can report true again on
            // the next check.
            if (!_isCancel)
                AppSettings.Instance.SetSetting("JobMigratedFlagNew", true);
        }
    }
}
