using BackItUp.NLogger;
using System;
using System.Collections.Generic;
using System.Linq;
using BackItUp.OnlineService;
using NorveTor.Cloud;
using Utilities;
using Alphaleonis.Win32.Filesystem;
using Utilities.Common;
using NorveTor.Models;
using NorveTor.Indexing;
using NorveTor.Cloud.WebDav;
using NorveTor.Migration;

namespace NorveTor
{
    public class DataManager
    {
        #region Const fields

        #endregion

        #region Static fields

        #endregion Static fields

        #region Readonly and Static Readonly fields
        #endregion

        #region Constructors

        #endregion

        #region Public properties

        public static IMyCloud MyCloudInstance
        {
            get
            {
                return _myCloudInstance;
            }
        }

        public static Core.UIJobManager UIJobManagerInstance
        {
            get
            {
                return _uiJobManager;
            }
        }

        public static AppSettings AppSettings
        {
            get
            {
                return _appSettings;
            }
        }

        public static Core.RestorePointManager RestorePointManager
        {
            get
            {
                return _restorePointManager;
            }
        }
        #endregion

        #region Public methods

        public static void GlobalInit(bool isApplicationLicenseExpired, bool supportOnlineJob, bool supportWebDav,
            bool supportODD, bool supportScheduleBackup, bool supportSnapshot)
        {
            //Init some basic component
            LogHelper.UILogger.Debug("DataManager GlobalInit");

            NBEngineInstance.Instance.Init();

            //AppSettings
            _appSettings = AppSettings.Instance;
            _appSettings.Load();
            
            if (_myCloudInstance == null)
            {
                _myCloudInstance = new MyCloud(CloudStorageProvider.Ellemex);
            }

            CloudManager.Instance.Load();
            // A kept sign-in of the program's own account joins the account list again.
            if (_myCloudInstance.IsAuthorized)
            {
                _myCloudInstance.RefreshSubscriptionASyncMode();
            }

            //load webdav
            WebDavCloudManager.Instance.Load();

            try
            {
                //CustomEventPool init
                Core.CustomEventPool.Instance.Init();
            }
            catch { }

            //init IndexingService
            string dbFolder = FolderDefine.IndexFolder;
            IndexingService.SharedInstance.Open(dbFolder);
            LogHelper.UILogger.DebugFormat("IndexingService Open {0}", dbFolder);

            //Load All Job
            if (_uiJobManager == null)
            {
                _uiJobManager = new Core.UIJobManager();
                _uiJobManager.LoadJobs(supportOnlineJob, supportWebDav, supportODD, supportSnapshot);
            }

            //RestorePointManager init
            _restorePointManager = new Core.RestorePointManager();

            //Init ODDBackup Module
#if !NEROAPIMOCK
            if (!Native.ODDBackupNativeManager.Singleton.Initialize())
            {
                LogHelper.UILogger.Debug("Can not load ODD Backup Module");
            }
#endif

            //init NetworkEvent monitor
            LogHelper.UILogger.Debug("Start NetworkEvent monitor");
            string network_status = Event.NetworkEvent.SharedInstance.ToString();
            LogHelper.UILogger.DebugFormat("NetworkEvent {0}", network_status);

            //if app trail expired, or app license expired, cannot start job
            if (!isApplicationLicenseExpired)
            {
                Core.NorveTor.Instance.StartScheduler(supportScheduleBackup);
            }
            else
            {
                LogHelper.UILogger.Debug(string.Format("isApplicationLicenseExpired is {0}, do not start job scheduler", isApplicationLicenseExpired));
            }
        }

        public static void GlobalUninit()
        {
            LogHelper.UILogger.Debug("DataManager GlobalUninit");

            //os.power does not notify this when shutdown, so manually take care to shutdown it.
            NorveTor.Core.CustomEventPool.Instance.Uninit();
            if (_uiJobManager != null)
            {
                _uiJobManager.IsAppExit = true;
            }

            if (_uiJobManager != null)
            {
                _uiJobManager.Destory();
                _uiJobManager = null;
            }

            //unint the IndexingService
            IndexingService.SharedInstance.Close();

            Utilities.Common.FolderDefine.CleanTempFolder();
            Utilities.Common.FolderDefine.CleanFileStoreFolder();

#if !NEROAPIMOCK
            //unint ODD Backup module
            Native.ODDBackupNativeManager.Singleton.Dispose();
#endif
            //unint NBEngine
            NBEngineInstance.Instance.Uninit();

            if (Event.TimerEventObserver.GetInstance() != null)
            {
                Event.TimerEventObserver.GetInstance().UnInit();
            }
        }

        public static void ThrowIfNotEllemexCloudStorage()
        {
            if (DataManager.MyCloudInstance.User == null)
            {
                return;
            }
            if (!(DataManager.MyCloudInstance.User is EllemexUser) || !(DataManager.MyCloudInstance.Subscription is Subscription))
            {
                throw new NotSupportedException("Only ellemex cloud storage is supported");
            }
        }

        public static IMyCloud GetCloudInstance(OnlineTarget target, string email)
        {
            IMyCloud ret = null;
            if (!string.IsNullOrEmpty(email))
            {
                ret = CloudManager.Instance.FindCloudByEmail(target, email);
            }
            return ret;
        }

        private static IEnumerable<BackupJob> GetOnlineBackupJobs(OnlineTarget onlineTarget)
        {
            return DataManager.UIJobManagerInstance.BackupJobList.Where(
                bJob => bJob.JobTarget == JobTarget.Online
                        && bJob.ExtendJobTarget != null
                        && bJob.ExtendJobTarget.OnlineTarget == onlineTarget);
        }

        public static void UpdateOnlineBackJobUser()
        {
            var sourceBackupJobList = DataManager.UIJobManagerInstance.BackupJobList.Where(bJob => bJob.JobTarget == JobTarget.Online && bJob.ExtendJobTarget != null).ToList();
            sourceBackupJobList.ForEach(job =>
            {
                CloudStorageProvider cloudStorageProvider = Cloud.CloudHelper.ConvertOnlineTargetToProvider(job.ExtendJobTarget.OnlineTarget);
                string cacheRootFolder = Cloud.CloudHelper.GetDirRootPathWithCloudLevel(cloudStorageProvider);
                // Providers without account folders (Ellemex) cache their one account in the user data folder.
                cacheRootFolder = string.IsNullOrEmpty(cacheRootFolder) ? FolderDefine.UserDataFolder : Path.Combine(cacheRootFolder, job.Option.OnlineUserEmail);
                CachedAccountInfo cachedAccountInfo = new CachedAccountInfo(cacheRootFolder, cloudStorageProvider);
                
                if (cachedAccountInfo.Load(false) && string.Compare(cachedAccountInfo.AccountUser?.Email, job.Option.OnlineUserEmail, true) == 0)
                {
                    if (job.CloudUser == null)
                    {
                        job.CloudUser = new CloudUser();
                    }
                    if (cachedAccountInfo.AccountUser != null)
                    {
                        job.CloudUser.Email = cachedAccountInfo.AccountUser.Email;
                        job.CloudUser.FirstName = cachedAccountInfo.AccountUser.Firstname;
                        job.CloudUser.LastName = cachedAccountInfo.AccountUser.Lastname;
                    }
                    if (cachedAccountInfo.AccountSubscription != null)
                    {
                        job.CloudUser.UsedSpace = cachedAccountInfo.AccountSubscription.UsedSpace.HasValue ? cachedAccountInfo.AccountSubscription.UsedSpace.Value : 0;
                        job.CloudUser.CapacitySpace = cachedAccountInfo.AccountSubscription.TotalSpace.HasValue ? cachedAccountInfo.AccountSubscription.TotalSpace.Value : 0;
                    }
                }
            });
        }
        #endregion

        #region Non-Public methods


        #endregion

        #region Event Handlers

        #endregion

        #region Private fields

        private static Cloud.IMyCloud _myCloudInstance = null;
        private static Core.UIJobManager _uiJobManager = null;
        private static AppSettings _appSettings = null;
        private static Core.RestorePointManager _restorePointManager = null;
        #endregion Private fields

    }//end of class
}
