/*
 * Wraps a Properties store, created and loaded in the constructor from a per-provider file name,
 * to read and write string entries by key. Three fixed entries, two cloud ids and a user value,
 * are exposed as properties. Their getters and setters go straight to LoadProperty and
 * SetProperty, and CleanAll removes those three entries.
 */
namespace NorveTor.Cloud
{
    using Alphaleonis.Win32.Filesystem;
    using BackItUp.OnlineService;
    internal class CloudDataStore
    {
        private Properties storage;
        private const string storageName = "cloudstorage.dat";
        private const string cloudIdKey = "Ellemex.CloudId";
        private const string pcCloudIdKey = "MyPC.CloudId";
        private const string userKey = "Ellemex.User";

        public CloudDataStore(CloudStorageProvider provider)
        {
            string path = this.GetCloudStoragePath(provider);
            this.storage = new Properties(path, "OnlineSerivce_Properties.dat");
            this.storage.Load();
        }

        /// <summary>
        /// Amazon and Google get the provider name and an underscore as a prefix, giving
        /// "Amazon_cloudstorage.dat". Every other provider, OneDrive included, shares the plain
        /// "cloudstorage.dat".
        /// </summary>
        private string GetCloudStoragePath(CloudStorageProvider provider)
        {
            string fileName = string.Empty;
            if ((provider == CloudStorageProvider.Amazon) || (provider == CloudStorageProvider.Google))
            {
                fileName = provider.ToString() + "_";
            }
            return (fileName + "cloudstorage.dat");
        }

        /// <summary>
        /// Accepts any key; the three properties below are fixed keys layered over this method and
        /// LoadData.
        /// </summary>
        public void SaveData(string key, string value)
        {
            this.storage.SetProperty(key, value);
        }

        public string LoadData(string key)
        {
            return this.storage.LoadProperty(key);
        }

        public string CloudId4EllemexBackItUp
        {
            get
            {
                return this.LoadData("Ellemex.CloudId");
            }
            set
            {
                this.SaveData("Ellemex.CloudId", value);
            }
        }

        public string CloudId4MyPC
        {
            get
            {
                return this.LoadData("MyPC.CloudId");
            }
            set
            {
                this.SaveData("MyPC.CloudId", value);
            }
        }

        public string User
        {
            get
            {
                return this.LoadData("Ellemex.User");
            }
            set
            {
                this.SaveData("Ellemex.User", value);
            }
        }

        /// <summary>
        /// Removes only the three known keys; entries written under other keys through SaveData
        /// remain.
        /// </summary>
        public void CleanAll()
        {
            this.storage.RemoveProperty("Ellemex.CloudId");
            this.storage.RemoveProperty("MyPC.CloudId");
            this.storage.RemoveProperty("Ellemex.User");
        }
    }
}
