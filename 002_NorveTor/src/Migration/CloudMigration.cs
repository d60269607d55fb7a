/*
 * Reads the old cloud settings file from the old app data folder and, when it holds an account,
 * passes the email, password and a cached account record to the cloud instance's token migration.
 * ParseCachedAccount builds small JSON objects holding the email, creation date and plan id, and
 * loads them into user and subscription objects through FromObject. Migrate returns true whether
 * or not an account was found.
 */
using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using NorveTor.Cloud;
using NorveTor.Migration;
using NorveTor.Models;
using NBEngineLib;
using Newtonsoft.Json.Linq;
using Utilities.Common;

namespace NorveTor.Migration
{
    class CloudMigration:BaseMigration
    {
        /// <summary>
        /// Combined with GetOldAppDataFolder() to find the settings file that Migrate loads.
        /// </summary>
        private const string CloudSettingFileName = "CloudSetting.js";
        public CloudMigration() : base(JobMigrationContent.Cloud) { }


        public override bool Migrate()
        {
            LogManager.DefaultLogger.Debug("CloudMigration Migrate start");
            CloudSetting localCloud = CloudSetting.LoadFromJson(Path.Combine(GetOldAppDataFolder(), CloudSettingFileName));
            // A null load result or a missing account skips the token step, but Migrate still
            // reports success.
            if (localCloud != null && localCloud.Account != null)
            {
                string user = localCloud.Account.Email;
                string password = localCloud.Account.Password;
                CachedAccountInfo info = ParseCachedAccount(localCloud);
                DataManager.MyCloudInstance.MigrateOldToken(user, password, info);
                LogManager.DefaultLogger.DebugFormat("MigrateOldToken User:{0}", user);
            }

            LogManager.DefaultLogger.Debug("CloudMigration Migrate end");
            return true;
        }

        private CachedAccountInfo ParseCachedAccount(CloudSetting localCloud)
        {
            if(localCloud == null || localCloud.Account == null)
                return null;
            // The cached record is tied to CloudStorageProvider.PreStDrive.
            CachedAccountInfo info = new CachedAccountInfo(CloudStorageProvider.PreStDrive);
            //parse user and subscription
            JObject accuntToken = new JObject();
            accuntToken["email"] = localCloud.Account.Email;
            // ToLongDateString keeps only the date part, written as culture-formatted text, so the
            // time of day is dropped.
            accuntToken["created"] = localCloud.Account.CreateDateTime.ToLongDateString();
            info.AccountUser = new BackItUp.OnlineService.EllemexUser();
            info.AccountUser.FromObject(accuntToken);

            JObject subscription = new JObject();
            // The plan is nested so that the subscription reads the id as plan.id.
            subscription["plan"] = new JObject();
            subscription["plan"]["id"] = localCloud.Account.PlanID;
            info.AccountSubscription = new Subscription();
            info.AccountSubscription.FromObject(subscription);
            return info;
        }
    }
}
