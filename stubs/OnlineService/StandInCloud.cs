// Stand-in for the vendor cloud server: its accounts, tokens and stored files, kept in a local
// folder <data root>/CloudStandIn with one sub-folder per account e-mail:
//   <e-mail>/account.dat   the account record (Properties): e-mail, password hash, quota, tokens
//   <e-mail>/<provider>/   the cloud's folders and files (Ellemex, Google, Amazon, OneDrive)
//   <e-mail>/Uploading/    uploads in progress
// An account exists only after ConfigureAccount; its subscription is unpaid unless SetSubscription
// says otherwise in this process (kept in memory only: nothing on disk makes an account paid).
// Nothing in the service changes either.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BackItUp.Network.Common;
using Utilities.Common;

namespace BackItUp.OnlineService
{
    public static class StandInCloud
    {
        /// <summary>Quota of an account configured without one: 5 GiB.</summary>
        public const long DefaultQuota = 5L * 1024 * 1024 * 1024;

        internal const string RootId = "/";
        private const string AccountFileName = "account.dat";
        private const string KeyEmail = "email";
        private const string KeyPassword = "password.sha256";
        private const string KeyQuota = "quota";
        private const string KeyTokens = "tokens";
        private const string KeyCreated = "created";
        private static readonly object accountLock = new object();
        private static readonly HashSet<string> paidAccounts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The stand-in's folder under the program's data root.</summary>
        public static string Folder
        {
            get { return Path.Combine(FolderDefine.DataRoot, "CloudStandIn"); }
        }

        /// <summary>
        /// Creates or replaces the account with this e-mail (case-insensitive): the password, the
        /// quota, an unpaid subscription; earlier sign-ins are revoked. Stored files are kept.
        /// </summary>
        public static void ConfigureAccount(string email, string password, long quotaBytes = DefaultQuota)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            string folder = AccountFolder(email);
            lock (accountLock)
            {
                Directory.CreateDirectory(folder);
                var record = new Properties(folder, AccountFileName);
                record.SetProperty(KeyEmail, email);
                record.SetProperty(KeyPassword, Hash(password));
                record.SetProperty(KeyQuota, quotaBytes.ToString());
                paidAccounts.Remove(email);
                record.SetProperty(KeyTokens, string.Empty);
                record.SetProperty(KeyCreated, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
                record.Save();
            }
        }

        /// <summary>Sets the account's subscription to paid or unpaid, for this process only.</summary>
        public static void SetSubscription(string email, bool paid)
        {
            lock (accountLock)
            {
                Properties record = LoadRecord(email);
                if (record == null)
                {
                    throw new InvalidOperationException("No stand-in cloud account " + email);
                }
                if (paid)
                {
                    paidAccounts.Add(email);
                }
                else
                {
                    paidAccounts.Remove(email);
                }
            }
        }

        /// <summary>A new token for the account when the password is right, else null.</summary>
        internal static string SignIn(string email, string password)
        {
            lock (accountLock)
            {
                Properties record = LoadRecord(email);
                if (record == null || password == null || record.LoadProperty(KeyPassword) != Hash(password))
                {
                    return null;
                }
                string key = Guid.NewGuid().ToString("N");
                List<string> tokens = Tokens(record);
                tokens.Add(key);
                record.SetProperty(KeyTokens, string.Join(",", tokens));
                record.Save();
                return record.LoadProperty(KeyEmail) + "|" + key;
            }
        }

        /// <summary>The account e-mail a token was issued for, or null when it is not valid.</summary>
        internal static string FindAccount(string token)
        {
            string email;
            string key;
            if (!SplitToken(token, out email, out key))
            {
                return null;
            }
            lock (accountLock)
            {
                Properties record = LoadRecord(email);
                return record != null && Tokens(record).Contains(key) ? record.LoadProperty(KeyEmail) : null;
            }
        }

        internal static void SignOut(string token)
        {
            string email;
            string key;
            if (!SplitToken(token, out email, out key))
            {
                return;
            }
            lock (accountLock)
            {
                Properties record = LoadRecord(email);
                List<string> tokens = record == null ? null : Tokens(record);
                if (tokens != null && tokens.Remove(key))
                {
                    record.SetProperty(KeyTokens, string.Join(",", tokens));
                    record.Save();
                }
            }
        }

        /// <summary>User record of the account, as JSON fields.</summary>
        internal static EllemexUser GetUser(string email)
        {
            Properties record;
            lock (accountLock)
            {
                record = LoadRecord(email);
            }
            if (record == null)
            {
                return null;
            }
            string stored = record.LoadProperty(KeyEmail);
            string name = stored.Split('@')[0];
            var obj = new Newtonsoft.Json.Linq.JObject();
            obj["email"] = stored;
            obj["firstname"] = name;
            obj["lastname"] = string.Empty;
            obj["displayname"] = name;
            obj["session_id"] = Guid.NewGuid().ToString("N");
            obj["created"] = record.LoadProperty(KeyCreated);
            var user = new EllemexUser();
            user.FromObject(obj);
            return user;
        }

        /// <summary>Subscription of the account: plan from the record, usage from the stored files.</summary>
        internal static Subscription GetSubscription(string email, CloudStorageProvider provider)
        {
            bool paid;
            lock (accountLock)
            {
                if (LoadRecord(email) == null)
                {
                    return null;
                }
                paid = paidAccounts.Contains(email);
            }
            var plan = new Newtonsoft.Json.Linq.JObject();
            plan["id"] = paid ? "premium" : "free";
            plan["is_paid"] = paid;
            plan["is_pro"] = paid;
            var obj = new Newtonsoft.Json.Linq.JObject();
            obj["plan"] = plan;
            obj["is_unlimited_account"] = false;
            obj["total_space"] = Quota(email);
            obj["used_space"] = UsedSpace(email, provider);
            var subscription = new Subscription();
            subscription.FromObject(obj);
            return subscription;
        }

        internal static long Quota(string email)
        {
            lock (accountLock)
            {
                Properties record = LoadRecord(email);
                long quota;
                return record != null && long.TryParse(record.LoadProperty(KeyQuota), out quota) ? quota : 0;
            }
        }

        /// <summary>Bytes of all files stored for the provider.</summary>
        internal static long UsedSpace(string email, CloudStorageProvider provider)
        {
            var root = new DirectoryInfo(StorageFolder(email, provider));
            return root.Exists ? root.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length) : 0;
        }

        /// <summary>The folder holding the provider's files of the account; created when missing.</summary>
        internal static string StorageFolder(string email, CloudStorageProvider provider)
        {
            string folder = Path.Combine(AccountFolder(email), ProviderFolderName(provider));
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static string UploadFolder(string email)
        {
            string folder = Path.Combine(AccountFolder(email), "Uploading");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Folder name of a provider's files; null for providers the stand-in does not serve.</summary>
        internal static string ProviderFolderName(CloudStorageProvider provider)
        {
            switch (provider)
            {
                case CloudStorageProvider.Ellemex:
                case CloudStorageProvider.V2Provider:
                case CloudStorageProvider.V3Provider:
                    return "Ellemex";
                case CloudStorageProvider.Google:
                    return "Google";
                case CloudStorageProvider.Amazon:
                    return "Amazon";
                case CloudStorageProvider.Microsoft:
                    return "OneDrive";
                default:
                    return null;
            }
        }

        /// <summary>Maps a cloud id ("/", "/a", "/a/b") to its path under root; null for a malformed id.</summary>
        internal static string ToLocalPath(string root, string cloudId)
        {
            if (cloudId == RootId)
            {
                return root;
            }
            if (cloudId == null || !cloudId.StartsWith("/"))
            {
                return null;
            }
            string path = root;
            foreach (string name in cloudId.Substring(1).Split('/'))
            {
                if (!IsValidName(name))
                {
                    return null;
                }
                path = Path.Combine(path, name);
            }
            return path;
        }

        internal static string ChildId(string parentId, string name)
        {
            return parentId == RootId ? RootId + name : parentId + "/" + name;
        }

        /// <summary>A name the stand-in can store as one path segment.</summary>
        internal static bool IsValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
        }

        internal static CloudServiceException Error(OnlineServiceErrors code, ServerErrors status, string message)
        {
            return new CloudServiceException(code, status, message, message);
        }

        private static string AccountFolder(string email)
        {
            // An e-mail always holds '@', so an account folder never meets the Client folder.
            if (string.IsNullOrEmpty(email) || !email.Contains("@")
                || email.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || email.Contains("\\"))
            {
                throw new ArgumentException("Not a usable e-mail: " + email, "email");
            }
            return Path.Combine(Folder, email.ToLowerInvariant());
        }

        private static Properties LoadRecord(string email)
        {
            string folder;
            try
            {
                folder = AccountFolder(email);
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (!File.Exists(Path.Combine(folder, AccountFileName)))
            {
                return null;
            }
            var record = new Properties(folder, AccountFileName);
            record.Load();
            return record;
        }

        private static List<string> Tokens(Properties record)
        {
            return (record.LoadProperty(KeyTokens) ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private static bool SplitToken(string token, out string email, out string key)
        {
            int split = token == null ? -1 : token.LastIndexOf('|');
            email = split > 0 ? token.Substring(0, split) : null;
            key = split > 0 ? token.Substring(split + 1) : null;
            return split > 0 && key.Length > 0;
        }

        private static string Hash(string password)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
            }
        }
    }
}
