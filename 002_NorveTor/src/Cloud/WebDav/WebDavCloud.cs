/*
 * Wraps a WebDAV client for one account and exposes its connection details, quota figures and an
 * optional cached account record. It is built either from client parameters or from a
 * WebDavCachedAccountInfo, whose stored settings rebuild the parameters. RefreshCloudInfoAsync
 * reads quota properties from the server into the fields and, when a record is present, into that
 * record. SaveCachedAccountAndServiceInfo then writes the record, creating it from
 * ToOnlineServiceInfo on first use. Signout deletes the cached file for the current host and user.
 */
using BackItUp.NLogger;
using BackItUp.OnlineService.WebDav;
using NorveTor.Models;
using Utilities.Extensions;
using WebDav;
using System;
using System.Net;
using System.Threading.Tasks;

namespace NorveTor.Cloud.WebDav
{
    public class WebDavCloud : IWebDavCloud
    {
        private const string LOG_TAG = "WebDavCloud";
        private readonly ILog _logger = LogManager.GetLogger(LOG_TAG);

        /// <summary>
        /// Folder name appended under the remote root; BelongsToBackItUpNode tests paths against
        /// the resulting location.
        /// </summary>
        protected readonly string REMOTE_FOLDER_BACKITUP = "Ellemex BackItUp";

        private readonly EllemexWebDavClient webDavClient;
        public OnlineTarget OnlineTarget
        {
            get
            {
                return onlineTarget;
            }
        }
        public WebDavCustomType WebDavCustomType
        {
            get
            {
                return webDavCustomType;
            }
        }
        private OnlineTarget onlineTarget = OnlineTarget.WebDav_Custom;

        private readonly WebDavCustomType webDavCustomType;

        private bool _alreadyDisposed = false;

        /// <summary>
        /// Stay 0 until a refresh finds matching server properties.
        /// </summary>
        private long totalSpace= 0;
        private long usedSpace = 0;
        /// <summary>
        /// Null when built from raw client parameters until SaveCachedAccountAndServiceInfo creates
        /// one.
        /// </summary>
        public WebDavCachedAccountInfo CachedAccountAndServiceInfo { private set; get; }

        public WebDavCloud(WebDavClientParams webDavClientParams, OnlineTarget onlineTarget, WebDavCustomType webDavCustomType = WebDavCustomType.Unknown)
        {
            webDavClient = new EllemexWebDavClient(webDavClientParams);
            this.onlineTarget = onlineTarget;
            this.webDavCustomType = webDavCustomType;

            // This depends on the numeric order of OnlineTarget: any target ordered below
            // WebDav_Custom is rejected.
            if ((int)onlineTarget < (int)OnlineTarget.WebDav_Custom)
            {
                throw new ArgumentOutOfRangeException(String.Format("The online taget:\"{0}\" is not supported", onlineTarget));
            }

            // Runs after the target check, so an unsupported target throws before a name is
            // derived from target and host.
            CloudName = CloudHelper.GetCloudNameByOnlineTarget(OnlineTarget, HostName);
        }

        /// <summary>
        /// Rebuilds client parameters from the cache, including the decrypted password, and keeps
        /// the cache so later refreshes update it.
        /// </summary>
        public WebDavCloud(WebDavCachedAccountInfo webDavCachedAccountInfo) : this(webDavCachedAccountInfo.BuildWebDavClientParams(), webDavCachedAccountInfo.OnlineTarget, webDavCachedAccountInfo.WebDavCustomType)
        {
            CachedAccountAndServiceInfo = webDavCachedAccountInfo;
        }

        ~WebDavCloud()
        {
            Dispose(false);
        }

        public string Root
        {
            get { return webDavClient?.ClientParams?.BaseAddress.AbsoluteUri; }
        }

        protected Uri BackItUpNodeUri
        {
            get
            {
                // Combines base address and root directory, then appends the backup folder name
                // through the Append extension.
                return new Uri(webDavClient?.ClientParams?.BaseAddress, webDavClient?.ClientParams?.RootDirectory).Append(REMOTE_FOLDER_BACKITUP);
            }
        }

        public EllemexWebDavClient WebDavClient
        {
            get { return webDavClient; }
        }

        public string CloudName
        {
            get; set;
        }

        public string HostName
        {
            get { return webDavClient?.ClientParams?.BaseAddress.Host; }
        }

        public bool IsSignedIn
        {
            // Checks only that the client and its parameters exist; no request is sent to the
            // server.
            get { return !webDavClient.IsNull() && !webDavClient.ClientParams.IsNull(); }
        }

        public string UserName
        {
            get { return (webDavClient?.ClientParams?.Credentials as NetworkCredential)?.UserName; }
        }

        public string Password
        {
            get { return (webDavClient?.ClientParams?.Credentials as NetworkCredential)?.Password; }
        }

        public int? Port
        {
            get { return webDavClient?.ClientParams?.BaseAddress?.Port; }
        }

        public string RootDirectory
        {
            get { return webDavClient?.ClientParams?.RootDirectory; }
        }

        public bool BelongsToBackItUpNode(string remoteAbsolutePath)
        {
            if (remoteAbsolutePath.IsNullOrEmpty())
            {
                return false;
            }
            // Accepts either form a caller may hold: the server-relative path or the full absolute
            // URI of the backup folder. Null or empty input returns false.
            return remoteAbsolutePath.StartsWith(BackItUpNodeUri.AbsolutePath) || remoteAbsolutePath.StartsWith(BackItUpNodeUri.AbsoluteUri);
        }

        public async Task<bool> RefreshCloudInfoAsync(System.Threading.CancellationTokenSource cancellationTokenSource = null)
        {
            try
            {
                WebDavResource item =  await webDavClient.GetServiceInfoAsync(cancellationTokenSource);

                if (item.IsNull() || item.Properties.IsNull())
                {
                    return false;
                }

                // Space property names are looked up by target name without the WebDav_ prefix,
                // e.g. WebDav_Custom becomes Custom; Item1 names the used-space property, Item2
                // the property read as free space below.
                Tuple<string, string> spaceKeys = BackItUp.OnlineService.WebDav.KindsOfWebDavHelper.GetSpaceKeys(OnlineTarget.ToString().Replace("WebDav_", string.Empty));

                if (spaceKeys.IsNull())
                {
                    return false;
                }

                string usedSpaceKey = spaceKeys.Item1;
                string totalSpaceKey = spaceKeys.Item2;

                // -1 marks that no usable free-space value was seen.
                long freeSpace = -1;

                foreach (var hasEnumurateComponent in item.Properties)
                {
                    long space = 0;

                    // Property names are matched on local name, ignoring case and namespace;
                    // values that do not parse as long are skipped.
                    if (!usedSpaceKey.IsNullOrEmpty() && string.Compare(hasEnumurateComponent.Name.LocalName, usedSpaceKey, true) == 0 && long.TryParse(hasEnumurateComponent.Value, out space))
                    {
                        usedSpace = space;
                        if (!CachedAccountAndServiceInfo.IsNull())
                        {
                            CachedAccountAndServiceInfo.UsedSpace = usedSpace;
                        }
                    }

                    if (!totalSpaceKey.IsNullOrEmpty() && string.Compare(hasEnumurateComponent.Name.LocalName, totalSpaceKey, true) == 0 && long.TryParse(hasEnumurateComponent.Value, out space))
                    {
                        // Negative values are ignored, leaving freeSpace at -1.
                        if (space >= 0)
                        {
                            freeSpace = space;
                        }
                    }
                }

                // Without a free-space value the previous totalSpace is kept.
                if (freeSpace >= 0)
                {
                    // The server value is taken as free space and added to usedSpace once all
                    // properties are read, e.g. 700 free and 300 used give 1000.
                    totalSpace = freeSpace + usedSpace;
                    if (!CachedAccountAndServiceInfo.IsNull())
                    {
                        CachedAccountAndServiceInfo.TotalSpace = totalSpace;
                    }
                }
            }
            catch (Exception e1)
            {
                // Network or parse errors end the refresh with false; true means the request
                // succeeded, even if no property matched.
                _logger.Debug(e1);
                return false;
            }

            return true;
        }

        public void Signout()
        {
            try
            {
                // Builds a record from current state only to derive the same folder and file name,
                // then deletes that file; the client and in-memory fields are left as they are.
                WebDavCachedAccountInfo webDavCachedAccountInfo = new WebDavCachedAccountInfo(OnlineTarget, ToOnlineServiceInfo());
                webDavCachedAccountInfo.Delete();
            }
            catch (Exception e)
            {
                _logger.Debug("DeleteWebDavCloudInfo", e);
            }
        }

        /// <summary>
        /// Snapshot of the current connection and quota state, with the password in plain text; the
        /// cache constructor protects it when storing.
        /// </summary>
        public OnlineServiceInfo ToOnlineServiceInfo()
        {
            return new OnlineServiceInfo()
            {
                Host = HostName,
                UserName = UserName,
                Password = Password,
                BaseAddressAbsoluteUri = Root,
                RootDirectory = RootDirectory,
                UsedSpace = usedSpace,
                TotalSpace = totalSpace,
                WebDavCustomTypeName = WebDavCustomType.ToString()
            };
        }

        public void SaveCachedAccountAndServiceInfo()
        {
            // When a cache already exists its current values are saved as they are; fields are
            // copied from this object only when the cache is first created.
            if (CachedAccountAndServiceInfo.IsNull())
            {
                CachedAccountAndServiceInfo = new WebDavCachedAccountInfo(OnlineTarget, ToOnlineServiceInfo());
            }

            CachedAccountAndServiceInfo?.Save();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened so repeated calls return early; nothing else is
        /// released.
        /// </summary>
        protected virtual void Dispose(bool isDispose)
        {
            if (_alreadyDisposed)
            {
                return;
            }

            _alreadyDisposed = true;
        }

        public string GetAccountIdentification(bool isFromCache = false)
        {
            // Identifies the account by user name; isFromCache has no effect here.
            return UserName;
        }

        public string GetFirstName(bool isFromCache = false)
        {
            return string.Empty;
        }

        public string GetLastName(bool isFromCache = false)
        {
            return string.Empty;
        }

        /// <summary>
        /// From cache, returns the cached total or 0 when no cache exists; otherwise the last
        /// refreshed field value. GetUsedSpace follows the same rule.
        /// </summary>
        long ICloud.GetTotalSpace(bool isFromCache)
        {
            if (isFromCache)
            {
                if (!(CachedAccountAndServiceInfo?.TotalSpace).IsNull())
                    return CachedAccountAndServiceInfo.TotalSpace;
                else
                    return 0;
            }
            else
            {
                return totalSpace;
            }
        }

        long ICloud.GetUsedSpace(bool isFromCache)
        {
            if (isFromCache)
            {
                if (!(CachedAccountAndServiceInfo?.UsedSpace).IsNull())
                    return CachedAccountAndServiceInfo.UsedSpace;
                else
                    return 0;
            }
            else
            {
                return usedSpace;
            }
        }
    }
}
