/*
 * Wraps one cloud storage service from CloudServiceFactory and turns its asynchronous callbacks
 * (Authorized, ServiceSubscribed, Revoked, ProxyAuthorizationRequired) into sign-in state, a
 * persisted account cache and Notify or ProxyNotify events. A sign-in runs SignIn, then the
 * service's Authorize, then the Authorized callback, then RefreshSubscriptionASyncMode and
 * SubscribeService, and ends in the ServiceSubscribed callback. That callback marks the user
 * signed in, copies user and subscription into the cache, saves it and registers with
 * CloudManager. _isBusy is set before each request and cleared when its callback arrives. The
 * synchronous helpers block on a ManualResetEvent until the service raises the matching event.
 */
using System;
using System.Collections.Generic;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using System.Windows;
using System.Threading;
using NorveTor.Models;
using Alphaleonis.Win32.Filesystem;
using Utilities;
using Utilities.Common;
using Utilities.Extensions;
using BackItUp.Network.Common;

namespace NorveTor.Cloud
{
    /// <summary>
    /// Passed to Notify subscribers. It pairs the operation that finished (SignIn, SignOut or
    /// StorageUsageRefreshed in this file) with the service's own event args, so listeners can read
    /// IsSucceeded and Exception. Both values are fixed at construction.
    /// </summary>
    public class CloudNotifyEventArgs
    {
        public CloudOperationType OptType { get; private set; }
        public CloudServiceEventArgs EvtArgs { get; private set; }

        public CloudNotifyEventArgs(CloudOperationType optType, CloudServiceEventArgs evtArgs)
        {
            this.OptType = optType;
            this.EvtArgs = evtArgs;
        }
    }

    /// <summary>
    /// BIU Core defined cloud storage class, a logical cloud
    /// </summary>
    public class MyCloud : IMyCloud, ICloud, IDisposable
    {
        private CloudStorageProvider cloudProvider;
        private ICloudService _cloudService;
        private Dictionary<string, string> _cachedCloudPathMap = new Dictionary<string, string>();
        /// <summary>
        /// True from the moment a request goes to the service until its callback runs.
        /// CheckAndRefreshSubscriptionSyncMode polls it before starting a refresh of its own.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Set by a successful ServiceSubscribed callback, or at construction when the cache
        /// already holds both user and subscription. While it is false, User, Subscription and
        /// RootFolder return null.
        /// </summary>
        private bool _isSignedIn;
        /// <summary>
        /// Persisted copy of the last known user and subscription. User and Subscription fall back
        /// to it when the live service has none. Load re-reads it and Save writes it.
        /// </summary>
        private CachedAccountInfo _cachedAccountInfo;
        // Serialises the checks apart from Save's lock(this), which the subscription callback
        // takes while a check waits for it.
        private readonly object _checkLock = new object();

        public CloudStorageProvider CloudProvider
        {
            get { return cloudProvider; }
            set { cloudProvider = value; }
        }

        public ICloudService CloudService { get { return _cloudService; } }

        /// <summary>
        /// Reports false when the factory returned no service, rather than throwing.
        /// </summary>
        public bool IsAuthorized
        {
            get
            {
                if (_cloudService == null)
                {
                    return false;
                }
                return _cloudService.IsAuthorized;
            }
        }

        /// <summary>
        /// A call with only a provider binds here, since the other constructor would need its
        /// default rootPath. For V2, the client id and secret are assigned before the service is
        /// fetched. If the factory returns null, no handlers are attached and the cache is not
        /// loaded. Unlike the other constructor, this one never starts a subscription, even when
        /// the service is already authorized.
        /// </summary>
        public MyCloud(CloudStorageProvider provider = CloudStorageProvider.V2Provider)
        {
            LogManager.DefaultLogger.Info("Cloud is created: " + provider.ToString());

            CloudProvider = provider;
            _cachedAccountInfo = new CachedAccountInfo(CloudProvider);

            if (CloudProvider == CloudStorageProvider.V2Provider)
            {
                CloudClientKeys.ClientId = Utilities.Common.Utility.GetClientID();
                CloudClientKeys.ClientSecret = Utilities.Common.Utility.GetClientSecret();
            }

            _cloudService = CloudServiceFactory.GetCloudService(CloudProvider);

            if (_cloudService != null)
            {
                _cloudService.Authorized += new EventHandler<CloudServiceEventArgs>(_cloudService_Authorized);
                _cloudService.Revoked += new EventHandler<CloudServiceEventArgs>(_cloudService_Revoked);
                _cloudService.ServiceSubscribed += new EventHandler<CloudServiceEventArgs>(_cloudService_ServiceSubscribed);
                _cloudService.ProxyAuthorizationRequired += new EventHandler<ProxyAuthorizationRequiredEventArgs>(_cloudService_ProxyAuthorization);

                _cachedAccountInfo.Load(_cloudService.IsAuthorized);
            }

        }

        /// <summary>
        /// Only for providers other than V2 and V3, which throw at once. The service and the cache
        /// are both built on rootPath. The service is used without a null check, so the factory
        /// must return one. If the service is already authorized, a subscription starts at once.
        /// </summary>
        public MyCloud(CloudStorageProvider provider, string rootPath = "")
        {
            if (provider == CloudStorageProvider.V2Provider || provider == CloudStorageProvider.V3Provider)
            {
                throw new Exception("Not 3dr party cloud");
            }

            LogManager.DefaultLogger.Info("Cloud is created: " + provider.ToString());

            CloudProvider = provider;
            _cachedAccountInfo = new CachedAccountInfo(rootPath,CloudProvider);

            _cloudService = CloudServiceFactory.CreateCloudService(rootPath,CloudProvider);
            _cloudService.Authorized += new EventHandler<CloudServiceEventArgs>(_cloudService_Authorized);
            _cloudService.Revoked += new EventHandler<CloudServiceEventArgs>(_cloudService_Revoked);
            _cloudService.ServiceSubscribed += new EventHandler<CloudServiceEventArgs>(_cloudService_ServiceSubscribed);
            _cloudService.ProxyAuthorizationRequired += new EventHandler<ProxyAuthorizationRequiredEventArgs>(_cloudService_ProxyAuthorization);

            _cachedAccountInfo.Load(_cloudService.IsAuthorized);

            if (_cloudService.IsAuthorized && provider != CloudStorageProvider.V2Provider)
            {
                LogManager.DefaultLogger.Debug("MyCloud(), User already signed in, start SubscribeService!");

                // Set before SubscribeService so that callers polling IsBusy wait for the
                // ServiceSubscribed callback, which clears it.
                _isBusy = true;
                if (_cachedAccountInfo.AccountUser != null && _cachedAccountInfo.AccountSubscription != null)
                {
                    // Marked signed in early only when the cache holds both objects, so cached
                    // account data is visible before the subscription result arrives.
                    _isSignedIn = true;
                }
                _cloudService.SubscribeService();
            }

        }

        public bool IsBusy { get { return _isBusy; } }

        /// <summary>
        /// Returns false only when signed in with a user and a subscription whose IsPaidVersion is
        /// false. Not being signed in counts as paid: with _isSignedIn false, the first test
        /// already yields true.
        /// </summary>
        public bool IsPaidVersion
        {
            get
            {
                if (!_isSignedIn || User == null || Subscription == null || Subscription.IsPaidVersion)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Both read the persisted record directly and ignore _isSignedIn, unlike User and
        /// Subscription.
        /// </summary>
        public IStorageUser CachedUser { get { return (_cachedAccountInfo != null) ? _cachedAccountInfo.AccountUser : null; } }
        public IStorageSubscription CachedSubscription { get { return (_cachedAccountInfo != null) ? _cachedAccountInfo.AccountSubscription : null; } }

        /// <summary>
        /// _isSignedIn is cleared first, so User and Subscription return null until the chain ends
        /// in a successful ServiceSubscribed. The outcome reaches callers only through Notify,
        /// never as a return value.
        /// </summary>
        public void SignIn(string email, string password)
        {
            LogManager.DefaultLogger.Debug("MyCloud , >>SignIn");

            _isSignedIn = false;
            _isBusy = true;
            _cloudService.Authorize(email, password);
        }


        /// <summary>
        /// The result comes through the Revoked callback. _isSignedIn changes only if the revoke
        /// succeeds.
        /// </summary>
        public void SignOut()
        {
            LogManager.DefaultLogger.Debug("MyCloud , >>SignOut");

            _isBusy = true;
            _cloudService.Revoke();
        }


        /// <summary>
        /// Blocks the calling thread for up to 30 seconds. The permanent
        /// _cloudService_ServiceSubscribed handler also runs for the same event and updates sign-in
        /// state and the cache. Returns true only if the event arrives within the wait and reports
        /// success.
        /// </summary>
        public bool RefreshSubscriptionSyncMode()
        {
            LogManager.DefaultLogger.Debug("MyCloud , >>RefreshSubscriptionSyncMode Start");
            _isBusy = true;
            bool ret = false;

            using (ManualResetEvent waiter = new ManualResetEvent(false))
            {
                CloudServiceEventArgs eArgs = null;
                // eArgs is captured by the lambda and written on the thread that raises the event.
                // It is read here only after the wait.
                EventHandler<CloudServiceEventArgs> subscribeHandler = (s, e) =>
                {
                    try
                    {
                        eArgs = e;
                        waiter.Set();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.OnlineLogger.Debug("subscribeHandler", ex);
                    }
                };
                // Attached before SubscribeService so that an event raised during the call itself
                // is not missed.
                _cloudService.ServiceSubscribed += subscribeHandler;

                _cloudService.SubscribeService();
                // The WaitOne result is ignored. A timeout shows up as eArgs still being null,
                // which counts as failure below.
                waiter.WaitOne(30000);

                _cloudService.ServiceSubscribed -= subscribeHandler;
                if (eArgs != null && eArgs.IsSucceeded == true)
                {
                    ret = true;
                    LogHelper.OnlineLogger.Debug("RefreshSubscriptionSyncMode refreshed successfully");
                }
                else
                {
                    if (eArgs != null && eArgs.Exception != null)
                    {
                        LogHelper.OnlineLogger.Warn("RefreshSubscriptionSyncMode refreshed failed" + eArgs.Exception.ToString());
                    }
                    else
                    {
                        LogHelper.OnlineLogger.Warn("RefreshSubscriptionSyncMode refreshed failed");
                    }
                }
            }
            LogManager.DefaultLogger.Debug("MyCloud , >>RefreshSubscriptionSyncMode End");
            // Cleared on every outcome, including timeout, even if no callback ever arrived.
            _isBusy = false;

            return ret;
        }

        /// <summary>
        /// Returns false without any request when the service is not authorized. Otherwise it polls
        /// IsBusy once per second for at most 30 tries, then goes on even if still busy. It
        /// refreshes only when the live user or subscription is missing and otherwise returns true
        /// with no network call. In the worst case that is about 30 seconds of polling plus the
        /// 30-second refresh wait.
        /// </summary>
        public bool CheckAndRefreshSubscriptionSyncMode()
        {
            LogManager.DefaultLogger.Debug("MyCloud , >>CheckAndRefreshSubscriptionSyncMode Start");
            bool ret = false;

            lock (_checkLock)
            {
                if (_cloudService.IsAuthorized)
                {
                    //wait
                    if (IsBusy)
                    {
                        int tryCount = 0;
                        do
                        {
                            if (IsBusy == false)
                            {
                                break;
                            }
                            tryCount++;
                            Thread.Sleep(1000);
                        } while (tryCount < 30);
                    }
                    //refresh
                    if (_cloudService.UserService.User == null || _cloudService.UserService.Subscription == null)
                    {
                        ret = RefreshSubscriptionSyncMode();
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }
            LogManager.DefaultLogger.DebugFormat("MyCloud , >>CheckAndRefreshSubscriptionSyncMode End [{0}]", ret);
            return ret;
        }

        /// <summary>
        /// Returns at once, and the outcome arrives through ServiceSubscribed, which clears
        /// _isBusy. If SubscribeService throws, the flag is cleared here so it doesn't stay set.
        /// </summary>
        public void RefreshSubscriptionASyncMode()
        {
            LogManager.DefaultLogger.Debug("MyCloud , >>RefreshSubscriptionASyncMode");
            _isBusy = true;

            try
            {
                _cloudService.SubscribeService();
            }
            catch (Exception ex)
            {
                _isBusy = false;
                LogHelper.UILogger.Error("RefreshSubscriptionASyncMode exception ", ex);
            }
        }

        /// <summary>
        /// Raised with SignIn after a subscription result or a failed authorization, with SignOut
        /// after a revoke, and with StorageUsageRefreshed after a usage refresh. Handlers run
        /// synchronously on the thread that raised the service callback.
        /// </summary>
        public event CloudNotifyEventHandler Notify;
        public event ProxyAuthorizationRequiredEventHandler ProxyNotify;

        /// <summary>
        /// Needs the flag and both objects, and either object may come from the cache fallback.
        /// </summary>
        public bool IsSignedIn
        {
            get
            {
                if (_isSignedIn && User != null && Subscription != null)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Prefers the live user from the service and uses the cached one only when the live one is
        /// null. Returns null whenever _isSignedIn is false, even if a cached user exists.
        /// </summary>
        public IStorageUser User
        {
            get
            {
                IStorageUser user = null;

                if (_isSignedIn)
                {
                    if (_cloudService.UserService != null)
                    {
                        user = _cloudService.UserService.User;
                    }
                    //When can not get current user, using the cache one as fallback, cache only updated on sucessfully call
                    if (user == null && _cachedAccountInfo.AccountUser != null)
                    {
                        user = _cachedAccountInfo.AccountUser;
                    }
                }
                return user;
            }
        }

        /// <summary>
        /// Same order as User: live subscription first, then the cached one, and null when not
        /// signed in.
        /// </summary>
        public IStorageSubscription Subscription
        {
            get
            {
                IStorageSubscription subscription = null;

                if (_isSignedIn)
                {
                    if (_cloudService.UserService != null && _cloudService.UserService.Subscription != null)
                    {
                        subscription = _cloudService.UserService.Subscription;
                    }
                    //When can not get current user, using the cache one as fallback, cache only updated on sucessfully call
                    if (subscription == null && _cachedAccountInfo.AccountSubscription != null)
                    {
                        subscription = _cachedAccountInfo.AccountSubscription;
                    }
                }
                return subscription;
            }
        }

        /// <summary>
        /// On success it marks the user signed in and snapshots User and Subscription into the
        /// cache. It saves and registers with CloudManager only when both are present. On failure,
        /// only an Unauthorized error clears sign-in; other errors keep the current flag. In both
        /// cases the cache is reloaded. Notify is always raised with SignIn, even when a
        /// constructor, MigrateOldToken or RefreshSubscriptionSyncMode started the subscription.
        /// </summary>
        private void _cloudService_ServiceSubscribed(object sender, CloudServiceEventArgs e)
        {
            LogManager.DefaultLogger.DebugFormat("MyCloud receive Callback Event, >>ServiceSubscribed, Result={0}", e.IsSucceeded);
            _isBusy = false;

            if (e.IsSucceeded)
            {
                _isSignedIn = true;
                // _isSignedIn has just been set, so these getters read the live values first. If
                // the service has none, the existing cached values are written back onto
                // themselves.
                _cachedAccountInfo.AccountUser = User;
                _cachedAccountInfo.AccountSubscription = Subscription;

                if (_cachedAccountInfo.AccountUser != null && _cachedAccountInfo.AccountSubscription != null)
                {
                    LogManager.DefaultLogger.DebugFormat("User: {0}; Subscription: {1}", _cachedAccountInfo.AccountUser.ToString(), _cachedAccountInfo.AccountSubscription.ToString());

                    Save();

                    CloudManager.Instance.AddCloud(this);
                }
            }
            else
            {
                if (e.Exception != null)
                {
                    if (e.Exception.ErrorCode == OnlineServiceErrors.Unauthorized)
                    {
                        _isSignedIn = false;
                    }
                }
                _cachedAccountInfo.Load(_isSignedIn);
            }

            if (Notify != null)
            {
                CloudNotifyEventArgs optEArgs = new CloudNotifyEventArgs(CloudOperationType.SignIn, e);
                Notify(this, optEArgs);
            }

        }

        /// <summary>
        /// _isSignedIn is cleared only on success. The cloud is removed from CloudManager and
        /// Notify is raised with SignOut whether or not the revoke succeeded.
        /// </summary>
        private void _cloudService_Revoked(object sender, CloudServiceEventArgs e)
        {
            LogManager.DefaultLogger.DebugFormat("MyCloud receive Callback Event, >>Revoked, Result={0}", e.IsSucceeded);
            _isBusy = false;
            if (e.IsSucceeded)
            {
                _isSignedIn = false;
            }
            _cachedAccountInfo.Load(_isSignedIn);

            CloudManager.Instance.RemoveCloud(this);

            if (Notify != null)
            {
                CloudNotifyEventArgs optEArgs = new CloudNotifyEventArgs(CloudOperationType.SignOut, e);
                Notify(this, optEArgs);
            }
        }

        /// <summary>
        /// On success the chain moves on to the subscription, and Notify waits for
        /// ServiceSubscribed. _isBusy is cleared here and set again by
        /// RefreshSubscriptionASyncMode. On failure, listeners get a SignIn notification with the
        /// failed args straight away.
        /// </summary>
        private void _cloudService_Authorized(object sender, CloudServiceEventArgs e)
        {
            _isBusy = false;
            LogManager.DefaultLogger.DebugFormat("MyCloud receive Callback Event, >>Authorized, Result={0}", e.IsSucceeded);
            if (e != null && e.IsSucceeded)
            {
                RefreshSubscriptionASyncMode();
            }
            else
            {
                _cachedAccountInfo.Load(_isSignedIn);
                if (Notify != null)
                {
                    CloudNotifyEventArgs optEArgs = new CloudNotifyEventArgs(CloudOperationType.SignIn, e);
                    Notify(this, optEArgs);
                }
            }
        }

        /// <summary>
        /// Forwards the service's args to ProxyNotify unchanged.
        /// </summary>
        private void _cloudService_ProxyAuthorization(object sender, ProxyAuthorizationRequiredEventArgs e)
        {
            LogHelper.DefaultLogger.DebugFormat("Proxy authorization is required by {0}, {1}", e.ProxyUri, e.ProxyName);
            if (ProxyNotify != null)
            {
                ProxyNotify(this, e);
            }
        }

        /// <summary>
        /// Detaches the authorization, revoke and subscription handlers, so those service events no
        /// longer reach this instance.
        /// </summary>
        public void Dispose()
        {
            _cloudService.Authorized -= _cloudService_Authorized;
            _cloudService.Revoked -= _cloudService_Revoked;
            _cloudService.ServiceSubscribed -= _cloudService_ServiceSubscribed;;
        }

        /// <summary>
        /// Returns false for every license type.
        /// </summary>
        public bool IsLicenseLimited(LicenseLimitedType licenseType)
        {
            return false;
        }


        //#####################################################################################
        /// <summary>
        /// #follow PRD, for backup job login account issue, 
        /// it is not allowed to modify the job's account into another account by login into another account on a job page
        /// only applicable for Secret job backup operation
        /// 
        /// #logout operation is allowed only if no Secret job backup exists for the logout account
        /// #used for migrate_ui enhancement
        /// </summary>
        /// <param name="backupJob"></param>
        /// <returns></returns>
        public bool IsSameAccount(BackupJob backupJob)
        {
            // Returns false when there is no job, when the job doesn't target online storage, or
            // when no one is signed in.
            if (backupJob == null || backupJob.JobTarget != JobTarget.Online || !IsSignedIn)
            {
                return false;
            }

            try
            {
                // The comparison is an exact, case-sensitive string.Equals. A null Email throws,
                // is caught and logged, and the method then returns false.
                if (this.User.Email.Equals(backupJob.Option.OnlineUserEmail))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.UILogger.Error("IsSameAccount", ex);
            }

            return false;
        }

        //192-3629 In BIU8.3 Trial, doesn't allow to Baclup Secret.
        //In Premium/Choice:
        //    "PremiumLifetime","ChoiceLifetime","ChoiceDays", "AnnualChoice","Annual"...
        //have Infinite Backup enabled.
        public bool IsProFeatureEnable
        {
            get
            {
                // A freemium build enables pro features whether or not anyone is signed in.
                if (AppSettings.Instance.IsFreemiumVersion)
                {
                    return true;
                }

                bool isProFeatureEnable = false;
                if (IsSignedIn && Subscription != null)
                {
                    isProFeatureEnable = Subscription.IsProFeatureEnable;
                }
                return isProFeatureEnable;
            }
        }

        //Unlimited Plans are always marked with is_unlimited_account" : true
        public bool IsUnlimitedAccount
        {
            // Returns false when not signed in or when there is no subscription.
            get
            {
                bool isUnlimitedPlan = false;
                if (IsSignedIn && Subscription != null)
                {
                    isUnlimitedPlan = Subscription.IsUnlimitedAccount;
                }
                return isUnlimitedPlan;
            }
        }

        /// <summary>
        /// Sends a user request and waits for UserReady with no time limit. It returns false only
        /// when that request fails with a ServiceError numerically equal to HTTP 401; any other
        /// failure still counts as available. It returns true without a request when there is no
        /// UserService.
        /// </summary>
        public bool IsAuthorizationAvailable
        {
            get
            {
                LogManager.DefaultLogger.Debug("call IsAuthorizationAvailable");
                bool isAuthAvail = true;
                if (_cloudService.UserService != null)
                {
                    using (EventWaitHandle handle = new ManualResetEvent(false))
                    {
                        EventHandler<CloudServiceEventArgs> userReadyHandle = (s, e) =>
                        {
                            // ServiceError and HttpStatusCode are compared as ints, so only the
                            // value 401 matters.
                            if (!e.IsSucceeded && e.Exception != null && (int)e.Exception.ServiceError == (int)System.Net.HttpStatusCode.Unauthorized)
                            {
                                isAuthAvail = false;
                                LogManager.DefaultLogger.DebugFormat("RequestUser faile, exception: {0}", e.Exception.Message);
                            }
                            handle.Set();
                        };
                        // Attached before RequestUser so that a reply raised during the call still
                        // sets the handle.
                        _cloudService.UserService.UserReady += userReadyHandle; ;
                        _cloudService.UserService.RequestUser();
                        handle.WaitOne();
                        _cloudService.UserService.UserReady -= userReadyHandle; ;
                    }
                }
                LogManager.DefaultLogger.DebugFormat("isAuthAvail = {0}", isAuthAvail);
                return isAuthAvail;
            }
        }
        /// <summary>
        /// Makes the same decision from event args already received, but tests ErrorCode against
        /// Unauthorized instead of an HTTP status. Null args or a successful result give true.
        /// </summary>
        public bool IsStorageAuthorizationAvailable(CloudServiceEventArgs eArgs)
        {
            bool isAuthAvail = true;
            if (eArgs != null && !eArgs.IsSucceeded && eArgs.Exception != null)
            {
                if (eArgs.Exception.ErrorCode == OnlineServiceErrors.Unauthorized)
                {
                    isAuthAvail = false;
                }
            }
            return isAuthAvail;
        }

        /// <summary>
        /// the first node of cloud folder structure
        /// folder col 
        /// the hierarchy of cloud folder displayed on the restore ui to the user
        /// </summary>
        public ICloudFolder RootFolder
        {
            // Returns null until sign-in completes, even when the service already holds a restore
            // root.
            get
            {
                if (_isSignedIn && _cloudService != null)
                {
                    return _cloudService.RestoreRoot;
                }
                return null;
            }
        }

        #region Authorization methods
        /// <summary>
        /// Does nothing when the service is already authorized. The account in info is copied and
        /// saved only when this cloud has no cached user, so an existing cache is never
        /// overwritten. If the migrated token authorizes the service, a subscription starts just as
        /// in the rootPath constructor, and its result arrives through ServiceSubscribed and
        /// Notify.
        /// </summary>
        public void MigrateOldToken(string userEmail, string token, CachedAccountInfo info)
        {
            if (_cloudService.IsAuthorized == true)
            {
                return;
            }

            if (info != null && _cachedAccountInfo.AccountUser == null)
            {
                _cachedAccountInfo.AccountUser = info.AccountUser;
                _cachedAccountInfo.AccountSubscription = info.AccountSubscription;
                Save();
            }

            if (!String.IsNullOrEmpty(token))
            {
                _cloudService.MigrateToken(token);
                if (_cloudService.IsAuthorized)
                {
                    LogManager.DefaultLogger.Debug("MigrateOldToken finished, start SubscribeService after setToken!");
                    _isBusy = true;
                    _cloudService.SubscribeService();
                }
            }
        }

        /// <summary>
        /// A null or empty token is ignored. Unlike MigrateOldToken, this does not start a
        /// subscription afterwards.
        /// </summary>
        public void SetToken(string userEmail, string token)
        {
            LogManager.DefaultLogger.Debug("SetToken");

            if (!String.IsNullOrEmpty(token))
            {
                _cloudService.SetToken(token);
            }
        }


        #endregion

        #region Maintenance mode

        /// Check whether the server is in Maintenance mode and get *Retry-After* if Mode=true
        /// <returns>
        /// State in enumeration numbers
        /// </returns>
        public CloudServiceState CheckMaintenanceMode(out int retryAfter)
        {
            LogHelper.UILogger.Info("====CheckMaintenanceMode Enter");

            // Maintenance mode is not checked; the service always counts as working.
            LogHelper.UILogger.Warn("CheckMaintenanceMode is disabled in code, please reopen it if you needed it again");
            int state = (int)CloudServiceState.Working;

            // retryAfter is an out parameter, so it is assigned on this path; 0 means no wait.
            retryAfter = 0;

            return (CloudServiceState)state;
        }
        #endregion


        #region Cloud Storage Usage
        /// <summary>
        /// Blocks for up to 30 seconds on SubscriptionsReady, with the handler attached before the
        /// request. On success the Subscription getter is copied into the cache. That copy is null
        /// unless signed in, so saving and the notification happen only when it is non-null. A
        /// failure or timeout leaves the cache unchanged and sends no notification.
        /// </summary>
        public void RefreshCloudStorageUsage()
        {
            using (System.Threading.ManualResetEvent waitEvent = new System.Threading.ManualResetEvent(false))
            {
                EventHandler<CloudServiceEventArgs> partFinHandle = (s, e) =>
                {
                    if (e.IsSucceeded)
                    {
                        _cachedAccountInfo.AccountSubscription = Subscription;
                        if (_cachedAccountInfo.AccountSubscription != null)
                        {
                            Save();
                            if (Notify != null)
                            {
                                CloudNotifyEventArgs optEArgs = new CloudNotifyEventArgs(CloudOperationType.StorageUsageRefreshed, e);
                                Notify(this, optEArgs);
                            }
                        }
                    }
                    waitEvent.Set();
                };

                _cloudService.UserService.SubscriptionsReady += partFinHandle;
                _cloudService.UserService.RequestSubscriptions();
                waitEvent.WaitOne(30000);
                _cloudService.UserService.SubscriptionsReady -= partFinHandle;

            }
        }
        #endregion

        /// <summary>
        /// lock(this) serialises this write with ClearAll and with the copy made from another
        /// thread during a subscription callback. The root path is updated before the cache is
        /// written, and then the service saves its own data.
        /// </summary>
        private void Save()
        {
            lock (this)
            {
                _cachedAccountInfo.UpdateRootPath();
                _cachedAccountInfo.Save();

                _cloudService.SaveData();
            }
        }

        /// <summary>
        /// Deletes the cache root directory recursively under the same lock as Save. Any exception
        /// is swallowed, so a partly deleted tree is possible. In-memory state such as _isSignedIn
        /// and the cached objects is left as it was.
        /// </summary>
        public void ClearAll()
        {
            lock (this)
            {
                if (_cachedAccountInfo != null && Directory.Exists(_cachedAccountInfo.RootPath))
                {
                    try
                    {
                        Directory.Delete(_cachedAccountInfo.RootPath, true);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
        }
        //#BIUC301_server#
        public string GetAccountIdentification(bool isFromCache = false)
        {
            // isFromCache reads the persisted record and ignores sign-in state. Otherwise the
            // value comes from User, which is null when not signed in, so the result is then null.
            return isFromCache ? this.CachedUser?.Email : this.User?.Email;
        }

        public string GetFirstName(bool isFromCache = false)
        {
            return isFromCache ? this.CachedUser?.Firstname : this.User?.Firstname;
        }

        public string GetLastName(bool isFromCache = false)
        {
            return isFromCache ? this.CachedUser?.Lastname : this.User?.Lastname;
        }

        // The total cloud storage space, e.g. Premium 200GB
        public long GetTotalSpace(bool isFromCache = false)
        {
            // Returns 0 when the chosen subscription or its TotalSpace is missing. For example,
            // with isFromCache false and no one signed in, Subscription is null, so the result is
            // 0.
            if (isFromCache)
            {
                return this.CachedSubscription.IsNull() ? 0L :
                       this.CachedSubscription.TotalSpace.IsNull() ? 0L : this.CachedSubscription.TotalSpace.Value;
            }
           
            return this.Subscription.IsNull()? 0L :
                                          this.Subscription.TotalSpace.IsNull() ? 0L : this.Subscription.TotalSpace.Value;
        }

        // The used cloud storage space
        public long GetUsedSpace(bool isFromCache = false)
        {
            // Same fallback as GetTotalSpace, reading UsedSpace; a missing subscription or value
            // gives 0.
            if (isFromCache)
            {
                return this.CachedSubscription.IsNull() ? 0L :
                       this.CachedSubscription.UsedSpace.IsNull() ? 0L : this.CachedSubscription.UsedSpace.Value;
            }
            return this.Subscription.IsNull() ? 0L :
                   this.Subscription.UsedSpace.IsNull() ? 0L : this.Subscription.UsedSpace.Value;
        }
    }
}
