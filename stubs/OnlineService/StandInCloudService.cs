// Stand-in for the vendor cloud client SDK's service objects (BackItUp.OnlineService):
// CloudServiceFactory and the ICloudService / IUserService behind it, talking to the local
// stand-in server (StandInCloud). Every request answers on another thread through its event.
// The sign-in token is kept in memory and persisted by SaveData in the service's root folder.
using System;
using System.IO;
using System.Threading.Tasks;
using BackItUp.Network.Common;

namespace BackItUp.OnlineService
{
    public static class CloudServiceFactory
    {
        /// <summary>
        /// The service of the program's own account for the provider, keeping its token under
        /// the stand-in's Client folder; null for a provider the stand-in does not serve.
        /// </summary>
        public static ICloudService GetCloudService(CloudStorageProvider provider)
        {
            string name = StandInCloud.ProviderFolderName(provider);
            if (name == null)
            {
                return null;
            }
            return new StandInCloudService(Path.Combine(StandInCloud.Folder, "Client", name), provider);
        }

        /// <summary>A service keeping its token in rootPath (one folder per account).</summary>
        public static ICloudService CreateCloudService(string rootPath, CloudStorageProvider provider)
        {
            if (StandInCloud.ProviderFolderName(provider) == null)
            {
                throw new NotSupportedException("The stand-in cloud does not serve " + provider);
            }
            return new StandInCloudService(rootPath, provider);
        }
    }

    internal sealed class StandInCloudService : ICloudService, ICloudConfiguration
    {
        private const string TokenFileName = "CloudServiceToken.dat";
        private const string TokenKey = "token";
        private readonly string rootPath;
        private readonly StandInUserService userService;
        private volatile string token;

        internal StandInCloudService(string rootPath, CloudStorageProvider provider)
        {
            this.rootPath = rootPath;
            Provider = provider;
            userService = new StandInUserService(this);
            if (!string.IsNullOrEmpty(rootPath))
            {
                var stored = new Properties(rootPath, TokenFileName);
                stored.Load();
                token = stored.LoadProperty(TokenKey);
            }
        }

        internal CloudStorageProvider Provider { get; private set; }

        public bool IsAuthorized
        {
            get { return StandInCloud.FindAccount(token) != null; }
        }

        public CloudFeatures Features
        {
            get { return CloudFeatures.IsOverwriteSupported; }
        }

        public event EventHandler<CloudServiceEventArgs> Authorized;
        public event EventHandler<CloudServiceEventArgs> Revoked;
        public event EventHandler<CloudServiceEventArgs> ServiceSubscribed;
        /// <summary>Never raised: the stand-in is reached without a proxy.</summary>
        public event EventHandler<ProxyAuthorizationRequiredEventArgs> ProxyAuthorizationRequired;

        public IUserService UserService
        {
            get { return userService; }
        }

        public ICloudFolder RestoreRoot
        {
            get { return Root(); }
        }

        public ICloudFolder BackupRoot
        {
            get { return Root(); }
        }

        public void Authorize(string email, string password)
        {
            RunAsync(() =>
            {
                string newToken = StandInCloud.SignIn(email, password);
                if (newToken == null)
                {
                    throw StandInCloud.Error(OnlineServiceErrors.ERROR_AUTHENTICATION_FAILED, ServerErrors.NotAuthorized,
                        "The e-mail or the password is wrong.");
                }
                token = newToken;
                userService.Clear();
                return new CloudServiceEventArgs(true, false);
            }, ex => new CloudServiceEventArgs(false, false, ex), e => Authorized?.Invoke(this, e));
        }

        public void Revoke()
        {
            RunAsync(() =>
            {
                StandInCloud.SignOut(token);
                token = null;
                userService.Clear();
                SaveData();
                return new CloudServiceEventArgs(true, false);
            }, ex => new CloudServiceEventArgs(false, false, ex), e => Revoked?.Invoke(this, e));
        }

        public void SubscribeService()
        {
            RunAsync(() =>
            {
                string email = RequireAccount(OnlineServiceErrors.Unauthorized);
                userService.Fill(email, true, true);
                return new CloudServiceEventArgs(true, false);
            }, ex => new CloudServiceEventArgs(false, false, ex), e => ServiceSubscribed?.Invoke(this, e));
        }

        public void MigrateToken(string token)
        {
            SetToken(token);
        }

        public void SetToken(string token)
        {
            this.token = token;
            userService.Clear();
        }

        public void SaveData()
        {
            if (string.IsNullOrEmpty(rootPath))
            {
                return;
            }
            string file = Path.Combine(rootPath, TokenFileName);
            if (token == null)
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                return;
            }
            Directory.CreateDirectory(rootPath);
            var stored = new Properties(rootPath, TokenFileName);
            stored.SetProperty(TokenKey, token);
            stored.Save();
        }

        /// <summary>E-mail of the signed-in account; throws a 401 CloudServiceException with the code when there is none.</summary>
        internal string RequireAccount(OnlineServiceErrors code)
        {
            string email = StandInCloud.FindAccount(token);
            if (email == null)
            {
                throw StandInCloud.Error(code, ServerErrors.NotAuthorized, "Not signed in to the cloud.");
            }
            return email;
        }

        /// <summary>Path of a cloud id in the account's storage; a malformed id is a 400.</summary>
        internal string LocalPath(string email, string cloudId)
        {
            string path = StandInCloud.ToLocalPath(StandInCloud.StorageFolder(email, Provider), cloudId);
            if (path == null)
            {
                throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.BadRequest, "Not a valid cloud id: " + cloudId);
            }
            return path;
        }

        private ICloudFolder Root()
        {
            string email = StandInCloud.FindAccount(token);
            if (email == null)
            {
                return new StandInFolder(this, StandInCloud.RootId, string.Empty, default(DateTime), default(DateTime));
            }
            return (ICloudFolder)StandInFile.FromDisk(this, StandInCloud.RootId, new DirectoryInfo(StandInCloud.StorageFolder(email, Provider)));
        }

        /// <summary>
        /// Runs work on another thread and hands its result, or the failure turned into a result,
        /// to answer. Unexpected exceptions count as a server error (500).
        /// </summary>
        internal static void RunAsync<T>(Func<T> work, Func<CloudServiceException, T> failure, Action<T> answer)
        {
            Task.Run(() =>
            {
                T result;
                try
                {
                    result = work();
                }
                catch (CloudServiceException ex)
                {
                    result = failure(ex);
                }
                catch (Exception ex)
                {
                    result = failure(new CloudServiceException(OnlineServiceErrors.TransferError, ServerErrors.InternalServerError, ex.Message, ex.ToString()));
                }
                answer(result);
            });
        }
    }

    internal sealed class StandInUserService : IUserService
    {
        private readonly StandInCloudService service;

        internal StandInUserService(StandInCloudService service)
        {
            this.service = service;
        }

        public IStorageUser User { get; private set; }
        public IStorageSubscription Subscription { get; private set; }

        public event EventHandler<CloudServiceEventArgs> UserReady;
        public event EventHandler<CloudServiceEventArgs> SubscriptionsReady;

        public void RequestUser()
        {
            StandInCloudService.RunAsync(() =>
            {
                Fill(service.RequireAccount(OnlineServiceErrors.Unauthorized), true, false);
                return new CloudServiceEventArgs(true, false);
            }, ex => new CloudServiceEventArgs(false, false, ex), e => UserReady?.Invoke(this, e));
        }

        public void RequestSubscriptions()
        {
            StandInCloudService.RunAsync(() =>
            {
                Fill(service.RequireAccount(OnlineServiceErrors.Unauthorized), false, true);
                return new CloudServiceEventArgs(true, false);
            }, ex => new CloudServiceEventArgs(false, false, ex), e => SubscriptionsReady?.Invoke(this, e));
        }

        internal void Fill(string email, bool user, bool subscription)
        {
            if (user)
            {
                User = StandInCloud.GetUser(email);
            }
            if (subscription)
            {
                Subscription = StandInCloud.GetSubscription(email, service.Provider);
            }
        }

        internal void Clear()
        {
            User = null;
            Subscription = null;
        }
    }
}
