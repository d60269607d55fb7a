/*
 * Process-wide registry of WebDAV clouds, created once through a nested static holder. Load
 * rebuilds the observable list from the cached account folders, one per host. AddCloud,
 * RemoveCloud and the lookups share one lock object. AddCloud keeps at most one cloud per host
 * name, compared without case.
 */
using BackItUp.NLogger;
using Utilities.Common;
using Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using Alphaleonis.Win32.Filesystem;

namespace NorveTor.Cloud.WebDav
{
    public sealed class WebDavCloudManager
    {
        private const string LOG_TAG = "WebDavCloudManager";
        private readonly ILog _logger;

        private WebDavCloudManager()
        {
            _logger = LogManager.GetLogger(LOG_TAG);
        }

        private class Nested
        {
            /// <summary>
            /// The runtime's static initialisation of Nested creates the single instance when it is
            /// first needed.
            /// </summary>
            internal static readonly WebDavCloudManager instance = new WebDavCloudManager();
        }

        public static WebDavCloudManager Instance
        {
            get { return Nested.instance; }
        }

        private object locker_cloud = new object();
        /// <summary>
        /// ObservableCollection raises change notifications on Add, Remove and Clear, so bound
        /// views follow the list.
        /// </summary>
        public ObservableCollection<IWebDavCloud> WebDavCloudList { get; private set; } = new ObservableCollection<IWebDavCloud>();
        public IList<string> RefusedWebDavHostList = new List<string>()
        {
            "d.docs.live.net"
        };

        #region WebDav Cloud
        public void Load()
        {
            // Starts from an empty list, so clouds added before Load are dropped.
            WebDavCloudList.Clear();
            DirectoryInfo directoryInfo = new DirectoryInfo(FolderDefine.WebDavCloudFolder);
            if (null == directoryInfo) return;

            // Each subfolder is one host; a folder that fails to load is logged and skipped
            // without stopping the rest.
            foreach (DirectoryInfo hostDi in directoryInfo.GetDirectories().ToList())
            {
                try
                {
                    WebDavCachedAccountInfo webDavCachedAccountInfo = WebDavCachedAccountInfo.Load(hostDi.FullName);
                    if (webDavCachedAccountInfo.IsNull()) continue;
                    IWebDavCloud webDavCloud = new WebDavCloud(webDavCachedAccountInfo);
                    AddCloud(webDavCloud);
                }
                catch (Exception ex)
                {
                    LogHelper.UILogger.Error("Load webdav info:" + hostDi.FullName + " exception: " + ex.Message);
                }
            }
        }

        public void AddCloud(IWebDavCloud webDavCloud)
        {
            lock (locker_cloud)
            {
                // Host names are compared ignoring case and user names are not checked, so a
                // second account on the same host is silently not added.
                if (WebDavCloudList.Where(cloud => string.Compare(cloud.HostName, webDavCloud.HostName, true) == 0).Any())
                {
                    // ignore records with same host name
                    return;
                }

                WebDavCloudList.Add(webDavCloud);
            }
        }

        public void RemoveCloud(IWebDavCloud webDavCloud)
        {
            lock(locker_cloud)
            {
                // WebDavCloud does not override Equals, so Contains finds only the same instance.
                if (WebDavCloudList.Contains(webDavCloud))
                {
                    WebDavCloudList.Remove(webDavCloud);
                }
            }
        }

        public IWebDavCloud GetWebDavCloud(string host, string username)
        {
            lock (locker_cloud)
            {
                return WebDavCloudList.FirstOrDefault(cloud =>
                {
                    var cre = cloud.WebDavClient?.ClientParams?.Credentials as NetworkCredential;
                    // Host and user name both match ignoring case; the password is not checked.
                    return ((string.Compare(host, cloud.HostName, true) == 0) && (string.Compare(username, cre?.UserName, true) == 0));
                });
            }
        }

        public IWebDavCloud GetWebDavCloud(string host, string username, string password)
        {
            lock (locker_cloud)
            {
                return WebDavCloudList.FirstOrDefault(cloud =>
                {
                    var cre = cloud.WebDavClient?.ClientParams?.Credentials as NetworkCredential;
                    // Here only the host ignores case; user name and password must match exactly,
                    // case included.
                    return ((string.Compare(host, cloud.HostName, true) == 0) && (string.Compare(username, cre?.UserName) == 0) && (string.Compare(password, cre?.Password) == 0));
                });
            }
        }

        public IEnumerable<IWebDavCloud> GetWebDavCloudList(string host)
        {
            lock (locker_cloud)
            {
                // Returns a deferred query over the list, evaluated when the caller enumerates it.
                return WebDavCloudList.Where(cloud => string.Compare(host, cloud.HostName, true) == 0);
            }
        }
        #endregion
    }
}
