/*
 * Declares the operation, service-state and license-feature enums, the notify and
 * proxy-authorization delegate types, and IMyCloud. IMyCloud extends ICloud with sign-in and
 * sign-out, subscription and storage-usage refreshes, token setup, authorization checks, a
 * maintenance probe and ClearAll. Several members come in live and cached pairs, matching the
 * isFromCache split of ICloud. Notify and ProxyNotify are the events through which implementations
 * report changes and proxy credential requests.
 */
using BackItUp.OnlineService;
using NorveTor.Models;

namespace NorveTor.Cloud
{
    public enum CloudOperationType
    {
        SignIn,
        SignOut,
        StorageUsageRefreshed,
    }

    public enum CloudServiceState
    {
        Working,
        Maintenance,
        NotResponse
    }

    public enum LicenseLimitedType
    {
        Burning,
        Compression,
        BackupToNAS,
        ImageRecorder
    }

    public delegate void CloudNotifyEventHandler(object sender, CloudNotifyEventArgs e);

    //Process proxy notify event
    public delegate void ProxyAuthorizationRequiredEventHandler(object sender, ProxyAuthorizationRequiredEventArgs e);

    public interface IMyCloud : ICloud
    {
        CloudStorageProvider CloudProvider
        {
            get;
        }

        ICloudService CloudService
        {
            get;
        }

        bool IsBusy
        {
            get;
        }

        bool IsPaidVersion
        {
            get;
        }

        bool IsAuthorized
        {
            get;
        }

        bool IsProFeatureEnable
        {
            get;
        }

        bool IsUnlimitedAccount
        {
            get;
        }

        IStorageUser User
        {
            get;
        }

        /// <summary>
        /// Cached counterpart of User; CachedSubscription plays the same role for Subscription.
        /// </summary>
        IStorageUser CachedUser
        {
            get;
        }

        bool IsLicenseLimited(LicenseLimitedType licenseType);

        IStorageSubscription Subscription
        {
            get;
        }

        IStorageSubscription CachedSubscription
        {
            get;
        }

        void SignIn(string email, string password);

        void SignOut();

        void RefreshSubscriptionASyncMode();

        /// <summary>
        /// Unlike RefreshSubscriptionASyncMode, which returns nothing, both SyncMode refresh
        /// members hand a bool result back to the caller.
        /// </summary>
        bool RefreshSubscriptionSyncMode();

        bool CheckAndRefreshSubscriptionSyncMode();

        event CloudNotifyEventHandler Notify;

        event ProxyAuthorizationRequiredEventHandler ProxyNotify;

        bool IsSameAccount(BackupJob backupJob);

        void MigrateOldToken(string userEmail, string token, CachedAccountInfo info);

        void SetToken(string userEmail, string token);

        bool IsAuthorizationAvailable
        {
            get;
        }

        ICloudFolder RootFolder
        {
            get;
        }

        bool IsStorageAuthorizationAvailable(CloudServiceEventArgs eArgs);

        /// <summary>
        /// Returns one of Working, Maintenance or NotResponse and hands a retry value back through
        /// retryAfter.
        /// </summary>
        CloudServiceState CheckMaintenanceMode(out int retryAfter);

        void RefreshCloudStorageUsage();

        void ClearAll();
    }
}
