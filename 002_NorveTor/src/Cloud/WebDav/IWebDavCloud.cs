/*
 * WebDAV flavour of the cloud contract that adds disposal, the underlying client, and connection
 * details (host, port, user, password, root). It also exposes the target and custom server type
 * and cached account data, plus members to refresh quota, sign out, export an OnlineServiceInfo
 * and persist the cache.
 */
using BackItUp.OnlineService.WebDav;
using NorveTor.Models;
using System.Threading.Tasks;

namespace NorveTor.Cloud.WebDav
{
    public interface IWebDavCloud : ICloud, System.IDisposable
    {
        EllemexWebDavClient WebDavClient
        {
            get;
        }

        /// <summary>
        /// CloudName is the only member here callers can set; every other property is read-only.
        /// </summary>
        string CloudName
        {
            get;
            set;
        }

        string Root
        {
            get;
        }

        string RootDirectory
        {
            get;
        }

        string HostName
        {
            get;
        }

        string UserName
        {
            get;
        }

        string Password
        {
            get;
        }

        int? Port
        {
            get;
        }

        OnlineTarget OnlineTarget
        {
            get;
        }

        WebDavCustomType WebDavCustomType
        {
            get;
        }

        WebDavCachedAccountInfo CachedAccountAndServiceInfo
        {
            get;
        }

        bool BelongsToBackItUpNode(string remoteAbsolutePath);

        Task<bool> RefreshCloudInfoAsync(System.Threading.CancellationTokenSource cancellationTokenSource = null);

        void Signout();

        OnlineServiceInfo ToOnlineServiceInfo();

        void SaveCachedAccountAndServiceInfo();
    }
}
