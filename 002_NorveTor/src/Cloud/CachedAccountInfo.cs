/*
 * Keeps a local copy of a cloud account's user and subscription records as two JSON files under a
 * root folder, so they can be read back later. The root starts as the user data folder or a
 * caller-supplied path. UpdateRootPath can later move the root to a per-account folder once
 * AccountUser is set. Load reads both files and rebuilds the objects through
 * UserSubscriptionCreator for the configured provider, and Save writes each object's ToString
 * output back. File names carry the provider name as a prefix for Google, Amazon and OneDrive, and
 * no prefix for the default provider.
 */
namespace NorveTor.Cloud
{
    using System;
    using BackItUp.OnlineService;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using BackItUp.NLogger;
    using Utilities.Common;
    using Alphaleonis.Win32.Filesystem;

    public class CachedAccountInfo
    {
        private CloudStorageProvider cloudProvider;
        private const string Cached_Account_User_File_Name = "CloudUser.json";
        private const string Cached_Account_Subscription_File_Name = "CloudSubscription.json";
        /// <summary>
        /// Folder that holds both cache files; when it is empty, Load and Save return false without
        /// touching the disk.
        /// </summary>
        private string rootPath = string.Empty;
        private bool _isSignedIn = false;
        /// <summary>
        /// Sets the root to the user data folder; the second constructor chains here and then
        /// replaces the root with its own argument.
        /// </summary>
        public CachedAccountInfo(CloudStorageProvider provider = CloudStorageProvider.Ellemex)
        {
            this.cloudProvider = provider;
            this.rootPath = FolderDefine.UserDataFolder;
        }

        public CachedAccountInfo(String rootPath, CloudStorageProvider provider = CloudStorageProvider.Ellemex):
            this(provider)
        {
            this.rootPath = rootPath;
        }

        public String RootPath
        {
            get { return this.rootPath; }
        }

        public IStorageUser AccountUser
        {
            get;
            set;
        }

        public IStorageSubscription AccountSubscription
        {
            get;
            set;
        }

        /// <summary>
        /// Returns true only when both files exist and both parse. If either file is missing it
        /// returns false and leaves AccountUser and AccountSubscription as they were. Read or parse
        /// errors are logged and also give false, but a failure on the subscription file happens
        /// after AccountUser has already been replaced.
        /// </summary>
        public bool Load(bool isAuthorized)
        {
            this._isSignedIn = isAuthorized;
            LogManager.DefaultLogger.Debug("CachedAccountInfo Load: " + cloudProvider.ToString());
            if (string.IsNullOrEmpty(this.rootPath))
            {
                return false;
            }

            bool isLoaded = false;
            try
            {
                // Example: with the Google provider the user file is
                // RootPath\GoogleCloudUser.json, and with the default provider it is just
                // RootPath\CloudUser.json.
                String userFile = Path.Combine(this.rootPath, this.GetUserFilePath());
                String subscriptionFile = Path.Combine(this.rootPath, this.GetSubscrptionFilePath());
                if (File.Exists(userFile) && File.Exists(subscriptionFile))
                {
                    JObject userObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(userFile));
                    // The provider picks the concrete type, which then fills itself from the
                    // parsed JSON object.
                    this.AccountUser = UserSubscriptionCreator.CreateUser(this.cloudProvider);
                    this.AccountUser.FromObject(userObject);

                    JObject subscriptionObject = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(subscriptionFile));
                    this.AccountSubscription = UserSubscriptionCreator.CreateSubscription(this.cloudProvider);
                    this.AccountSubscription.FromObject(subscriptionObject);

                    long lastCloudTick = Utilities.AppSettings.Instance.GetLong("LastCloudLoginTime", 0);

                    isLoaded = true;
                }
            }
            catch (Exception ex)
            {
                LogManager.DefaultLogger.Error("Load Cached Account Failed", ex);
            }

            return isLoaded;
        }

        /// <summary>
        /// Needs a non-empty root and both AccountUser and AccountSubscription set; otherwise it
        /// returns false before writing anything. Load expects each written text to parse as a JSON
        /// object. Write errors are logged and give false, and if the second write fails, the user
        /// file has already been overwritten.
        /// </summary>
        public bool Save()
        {
            LogManager.DefaultLogger.Debug("CachedAccountInfo Save: " + cloudProvider.ToString());
            bool isSaved = false;
            if (string.IsNullOrEmpty(this.rootPath))
            {
                return false;
            }

            DateTime now = DateTime.Now;

            if (this.AccountUser == null || this.AccountSubscription == null)
            {
                return false;
            }

            JsonTextWriter writer = new JsonTextWriter(new System.IO.StringWriter());
            String userAccountString = this.AccountUser.ToString();
            String subscriptionString = this.AccountSubscription.ToString();

            try
            {
                // The name helpers are called inside the try, so a NotSupportedException for an
                // unknown provider is logged here as a failed save.
                File.WriteAllText(Path.Combine(this.rootPath, this.GetUserFilePath()), userAccountString);
                File.WriteAllText(Path.Combine(this.rootPath, this.GetSubscrptionFilePath()), subscriptionString);

                isSaved = true;
            }
            catch (Exception ex)
            {
                LogManager.DefaultLogger.Error("Save Cached AccountFailed", ex);
            }

            return isSaved;
        }

        /// <summary>
        /// Moves RootPath to a per-provider folder named after the account e-mail, creating it if
        /// needed. Later Load and Save calls use it. Does nothing until a user is set, nor for a
        /// provider without an account folder (Ellemex keeps its cache in the user data folder).
        /// </summary>
        public void UpdateRootPath()
        {
            if (this.AccountUser == null)
            {
                return;
            }

            String accountFolderRoot = String.Empty;
            if (this.cloudProvider == CloudStorageProvider.Google)
            {
                accountFolderRoot = FolderDefine.GoogleCloudFolder;
            }
            else if (this.cloudProvider == CloudStorageProvider.Amazon)
            {
                accountFolderRoot = FolderDefine.AmazonCloudFolder;
            }
            else if (this.cloudProvider == CloudStorageProvider.OneDrive)
            {
                accountFolderRoot = FolderDefine.OneDriveCloudFolder;
            }

            if (string.IsNullOrEmpty(accountFolderRoot))
            {
                return;
            }

            accountFolderRoot = Path.Combine(accountFolderRoot, this.AccountUser.Email);
            if (!Directory.Exists(accountFolderRoot))
            {
                FileAPI.CreateDirectory(accountFolderRoot);
            }

            this.rootPath = accountFolderRoot;
        }

        /// <summary>
        /// Builds the user file name relative to the root. Amazon, Google and OneDrive get the
        /// provider name as a prefix, and the default provider gets none. Any other value throws
        /// NotSupportedException, which Load and Save catch and log.
        /// </summary>
        private string GetUserFilePath()
        {
            string whole_account_file_path = string.Empty;
            switch (cloudProvider)
            {
                case CloudStorageProvider.Ellemex:
                    break;
                case CloudStorageProvider.Amazon:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                case CloudStorageProvider.Google:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                case CloudStorageProvider.OneDrive:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                default:
                    throw new NotSupportedException(cloudProvider.ToString());
            }
            return whole_account_file_path + Cached_Account_User_File_Name;
        }

        /// <summary>
        /// Same prefix rule as GetUserFilePath, applied to the subscription file name.
        /// </summary>
        private string GetSubscrptionFilePath()
        {
            string whole_account_file_path = string.Empty;
            switch (cloudProvider)
            {
                case CloudStorageProvider.Ellemex:
                    break;
                case CloudStorageProvider.Amazon:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                case CloudStorageProvider.Google:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                case CloudStorageProvider.OneDrive:
                    whole_account_file_path = cloudProvider.ToString();
                    break;
                default:
                    throw new NotSupportedException(cloudProvider.ToString());
            }
            return whole_account_file_path + Cached_Account_Subscription_File_Name;
        }
    }
}
