/*
 * Keeps one process-wide list of authorized cloud accounts, rebuilt by Load from the per-provider
 * local folders in which each subfolder is one account. AddCloud and RemoveCloud first match by
 * instance and then by email plus provider, and they raise CloudListChanged only when the list
 * actually changes. Every list operation runs under lock(this). Events are raised inside that
 * lock, so handlers run on the caller's thread while it is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using Alphaleonis.Win32.Filesystem;

using BackItUp.OnlineService;
using BackItUp.NLogger;

namespace NorveTor.Cloud
{
    public sealed class CloudManager
    {
        /// <summary>
        /// Nested is not initialized until this getter first reads its field, so the manager is
        /// built lazily, on first use.
        /// </summary>
        public static CloudManager Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        class Nested
        {
            //Removing 'beforefieldinit' from a class's metadata, the CLR will not guarantee when the static
            //constructor is automatically invoked, so users can define how and when the static constructor for
            //Singleton.instance is invoked.
            static Nested()
            {
            }
            
            internal static readonly CloudManager instance = new CloudManager();
        }

        private const string LOG_TAG = "CloudManager";
        private readonly ILog _logger;

        /// <summary>
        /// The setter replaces the whole collection without taking the lock, and only the methods
        /// below lock around list access.
        /// </summary>
        private ObservableCollection<IMyCloud> cloudList = new ObservableCollection<IMyCloud>();

        /// <summary>
        /// CloudList must be thread safe!
        /// cloudList.add / cloudList.remove/  cloudList.find
        /// </summary>
        public ObservableCollection<IMyCloud> CloudList
        {
            get { return cloudList; }
            set { cloudList = value; }
        }


        public event EventHandler<CloudManagerListChangedEventArgs> CloudListChanged;

        private CloudManager()
        {
            _logger = LogManager.GetLogger(LOG_TAG);
        }

        /// <summary>
        /// Clearing and reloading happen under one lock, so other callers never see a half-loaded
        /// list. Only Google, Amazon and Microsoft are scanned, because
        /// GetDirRootPathWithCloudLevel gives no folder for other providers. Clear does not raise
        /// CloudListChanged.
        /// </summary>
        public void Load()
        {
            lock (this)
            {
                CloudList.Clear();
                LoadByCloudStorage(CloudStorageProvider.Google);
                LoadByCloudStorage(CloudStorageProvider.Amazon);
                LoadByCloudStorage(CloudStorageProvider.Microsoft);
            }
        }

        /// <summary>
        /// Every subdirectory of the provider folder is built into a MyCloud from its full path and
        /// kept only if it is authorized. Going through AddCloud merges duplicates, and because the
        /// lock is re-entrant, taking it again inside Load does not deadlock.
        /// </summary>
        private void LoadByCloudStorage(CloudStorageProvider cloudStorage)
        {
            DirectoryInfo cDirRoot = new DirectoryInfo(CloudHelper.GetDirRootPathWithCloudLevel(cloudStorage));
            if (null == cDirRoot)
            {
                return;
            }

            FileSystemInfo[] cloudAuthentication = cDirRoot.GetFileSystemInfos();
            foreach (var item in cloudAuthentication)
            {
                if (null == item)
                {
                    continue;
                }
                if (item is DirectoryInfo)
                {
                    IMyCloud cloud = new MyCloud(cloudStorage, item.FullName); 
                    if (cloud != null && cloud.IsAuthorized)
                    {
                        AddCloud(cloud);
                    }
                }
            }                                  
        }

        public IMyCloud FindCloudByEmail(NorveTor.Models.OnlineTarget onlineTarget, string email)
        {
            CloudStorageProvider provider = CloudHelper.ConvertOnlineTargetToProvider(onlineTarget);

            IMyCloud cCloud = null;
            lock (this)
            {
                //find in cloud collection, comparing provider and email
                cCloud = CloudList.FirstOrDefault(item => CloudHelper.IsSimilarCloudAccount(new CloudHelper.CloudAccountComparedEntity()
                {
                    Email = email, 
                    OnlineTarget = onlineTarget
                }, item));
            }

            return cCloud;
        }

        /// <summary>
        /// Three outcomes: the same instance already listed is ignored, an account with the same
        /// email and provider already listed leaves the list unchanged with no event, and anything
        /// else is appended and raises an Add event.
        /// </summary>
        public void AddCloud(IMyCloud cloud)
        {
            _logger.DebugFormat("AddCloud start");
            lock(this)
            {                
                //find by same cloud account
                IMyCloud cCloud = this.CloudList.FirstOrDefault(item => CloudHelper.IsSameCloudAccount(item, cloud));
                if (cCloud == null)
                {
                    //find in cloud collection comparing provider and email
                    cCloud = this.CloudList.FirstOrDefault(item => CloudHelper.IsSimilarCloudAccount(item, cloud));
                    if (cCloud != null)
                    {
                        // Only the local variable changes; the instance already in the list stays
                        // and the new one is not stored.
                        cCloud = cloud;
                        _logger.DebugFormat("find similar cloud: {0}", cloud.GetEmail());
                    }
                    else
                    {
                        _logger.DebugFormat("Cloud count before added is {0}", CloudList.Count);
                        CloudList.Add(cloud);
                        _logger.DebugFormat("Cloud added {0}; ", cloud.GetEmail());

                        if (CloudListChanged != null)
                        {
                            CloudListChanged(this, new CloudManagerListChangedEventArgs() { Email = cloud.GetEmail(), Provider = cloud.CloudProvider, Type = CloudManagerListChangedEventArgs.ListChangedType.Add });
                        }
                    }
                }
                else
                {
                    //already in cloud list, ignore
                    _logger.DebugFormat("find exist cloud: {0}", cloud.GetEmail());
                }
            }  
            _logger.DebugFormat("AddCloud end");
        }

        /// <summary>
        /// Removes the same instance if it is listed, or otherwise the first account with the same
        /// email and provider. The Remove event carries the argument's email and provider, not the
        /// removed item's.
        /// </summary>
        public void RemoveCloud(IMyCloud cloud)
        {
            _logger.DebugFormat("RemoveCloud start");
            lock(this)
            {
                IMyCloud cCloud = this.CloudList.FirstOrDefault(item => CloudHelper.IsSameCloudAccount(item, cloud));
                if (null == cCloud)
                {
                    cCloud = this.CloudList.FirstOrDefault(item => CloudHelper.IsSimilarCloudAccount(item, cloud));
                }

                if (cCloud != null)
                {                    
                    CloudList.Remove(cCloud);

                    if (CloudListChanged != null)
                    {
                        CloudListChanged(this, new CloudManagerListChangedEventArgs() { Email = cloud.GetEmail(), Provider = cloud.CloudProvider, Type = CloudManagerListChangedEventArgs.ListChangedType.Remove });
                    }
                }
            }  
            _logger.DebugFormat("RemoveCloud end");
        }

    }

    /// <summary>
    /// Carried by CloudListChanged and built only in AddCloud and RemoveCloud, with the affected
    /// account's email, provider and change type.
    /// </summary>
    public class CloudManagerListChangedEventArgs : EventArgs
    {
        public enum ListChangedType
        {
            Add,
            Remove            
        }

        public ListChangedType Type { get; set; }
        public String Email { get; set; }
        public CloudStorageProvider Provider { get; set; }
    }
}
