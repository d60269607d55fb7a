/*
 * Persists one WebDAV account as key/value properties in a per-host folder, in a file named after
 * the user with a .dat extension. One constructor fills the properties from an OnlineServiceInfo
 * for a new account, the other reads an existing file, and Load picks such a file from a host
 * folder. Typed properties convert between stored strings and enums or numbers, and the password
 * is kept encrypted with Windows DPAPI for the current user. Save creates the folder and writes
 * the properties, Delete removes the file, and BuildWebDavClientParams turns the stored values
 * back into client settings.
 */
using BackItUp.NLogger;
using BackItUp.OnlineService;
using BackItUp.OnlineService.WebDav;
using NorveTor.Models;
using Utilities.Common;
using Utilities.Extensions;
using WebDav;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;

namespace NorveTor.Cloud.WebDav
{
    public class WebDavCachedAccountInfo
    {
        private Properties properties;

        private const String KEY_USERNAME = "UserName";
        private const String KEY_PASSWORD = "Password";
        private const String KEY_BASEADDRESS = "BaseAddress";
        private const String KEY_ONLINETARGET = "OnlineTarget";
        private const String KEY_REMOTE_ROOT_DIRECTORY = "RemoteRootDirectory";
        private const String KEY_USEDSPACE = "UsedSpace";
        private const String KEY_TOTALSPACE = "TotalSpace";
        private const string KEY_WEBDAV_CUSTOM_TYPE = "WebDav_Custom_Type";

        /// <summary>
        /// Host folder holding the .dat file; set by both constructors and used by Save and Delete.
        /// </summary>
        public string LocalFolder { get; private set; }

        public String UserName
        {
            get { return properties?.LoadProperty(KEY_USERNAME); }
            set { properties?.SetProperty(KEY_USERNAME, value); }
        }
        public String Password
        {
            // Values written here go in protected Base64 form; reads pass through
            // UnprotectPassword.
            get { return UnprotectPassword(properties?.LoadProperty(KEY_PASSWORD)); }
            set { properties?.SetProperty(KEY_PASSWORD, ProtectPassword(value)); }
        }

        private static string ProtectPassword(string password)
        {
            // Null or empty passwords are stored as they are, since there is nothing to encrypt.
            if (password.IsNullOrEmpty()) return password;
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPassword(string stored)
        {
            // Returns the stored text unchanged when it is not Base64 or cannot be decrypted for
            // the current Windows user, so a plain-text value still reads back.
            if (stored.IsNullOrEmpty()) return stored;
            try
            {
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException)
            {
                return stored;
            }
            catch (CryptographicException)
            {
                return stored;
            }
        }
        public OnlineTarget OnlineTarget
        {
            get
            {
                String str = properties?.LoadProperty(KEY_ONLINETARGET);
                // A missing value defaults to WebDav_Custom; parsing ignores case, and a name that
                // is not an OnlineTarget member makes Enum.Parse throw.
                return (OnlineTarget)(str.IsNullOrEmpty() ? OnlineTarget.WebDav_Custom : Enum.Parse(typeof(OnlineTarget), str, true));
            }
            set
            {
                properties?.SetProperty(KEY_ONLINETARGET, value.ToString());
            }
        }

        public WebDavCustomType WebDavCustomType
        {
            get
            {
                String str = properties?.LoadProperty(KEY_WEBDAV_CUSTOM_TYPE);
                // Missing value means Unknown; same case-insensitive parse and throw-on-unknown
                // behaviour as OnlineTarget.
                return (WebDavCustomType)(str.IsNullOrEmpty() ? WebDavCustomType.Unknown : Enum.Parse(typeof(WebDavCustomType), str, true));
            }
            set
            {
                properties?.SetProperty(KEY_WEBDAV_CUSTOM_TYPE, value.ToString());
            }
        }

        public String RemoteRootDirectory
        {
            get { return properties?.LoadProperty(KEY_REMOTE_ROOT_DIRECTORY); }
            set { properties?.SetProperty(KEY_REMOTE_ROOT_DIRECTORY, value); }
        }

        public long UsedSpace
        {
            get
            {
                long ret = 0;
                // A missing or non-numeric value leaves ret at 0, since TryParse sets its out
                // argument to 0 on failure.
                long.TryParse(properties?.LoadProperty(KEY_USEDSPACE), out ret);
                return ret;
            }
            set
            {
                properties?.SetProperty(KEY_USEDSPACE, value.ToString());
            }
        }

        public long TotalSpace
        {
            get
            {
                long ret = 0;
                // Same parse-or-zero rule as UsedSpace.
                long.TryParse(properties?.LoadProperty(KEY_TOTALSPACE), out ret);
                return ret;
            }
            set
            {
                properties?.SetProperty(KEY_TOTALSPACE, value.ToString());
            }
        }

        public WebDavCachedAccountInfo(OnlineTarget onlineTarget, OnlineServiceInfo onlineServiceInfo)
        {
            // One folder per host, named after onlineServiceInfo.Host under
            // FolderDefine.WebDavCloudFolder; the user name plus .dat names the file, which Delete
            // recomputes the same way.
            LocalFolder = Path.Combine(FolderDefine.WebDavCloudFolder, onlineServiceInfo.Host);
            properties = new Properties(LocalFolder, onlineServiceInfo.UserName + ".dat");
            properties.SetProperty(KEY_USERNAME, onlineServiceInfo.UserName);
            properties.SetProperty(KEY_PASSWORD, ProtectPassword(onlineServiceInfo.Password));
            properties.SetProperty(KEY_BASEADDRESS, onlineServiceInfo.BaseAddressAbsoluteUri);
            properties.SetProperty(KEY_ONLINETARGET, onlineTarget.ToString());
            properties.SetProperty(KEY_REMOTE_ROOT_DIRECTORY, onlineServiceInfo.RootDirectory);
            properties.SetProperty(KEY_USEDSPACE, onlineServiceInfo.UsedSpace.ToString());
            properties.SetProperty(KEY_TOTALSPACE, onlineServiceInfo.TotalSpace.ToString());
            // This constructor neither creates the folder nor calls Save.
            properties.SetProperty(KEY_WEBDAV_CUSTOM_TYPE, onlineServiceInfo.WebDavCustomTypeName);
        }

        public WebDavCachedAccountInfo(string localFolder, string datFileName)
        {
            LocalFolder = localFolder;
            properties = new Properties(LocalFolder, datFileName);
            // Reads the existing file so the getters return its stored values.
            properties.Load();
        }

        public static WebDavCachedAccountInfo Load(string folderPath)
        {
            // Returns null for an empty path, a missing folder, or a folder without .dat files.
            if (folderPath.IsNullOrEmpty() || !Directory.Exists(folderPath)) return null;

            var datFiles = new DirectoryInfo(folderPath).GetFiles("*.dat");
            if (!datFiles.IsNull() && datFiles.Length > 0)
            {
                // Only the first .dat file is used; any others in the folder are ignored.
                FileInfo datFile = datFiles.First();
                return new WebDavCachedAccountInfo(folderPath, datFile.Name);
            }
            else
            {
                return null;
            }
        }

        public WebDavClientParams BuildWebDavClientParams()
        {
            // Requires a stored base address, since new Uri throws on null; the password is
            // decrypted before building the credential.
            var webDavClientParams = new WebDavClientParams
            {
                BaseAddress = new Uri(properties.LoadProperty(KEY_BASEADDRESS)),
                Credentials = new NetworkCredential(properties.LoadProperty(KEY_USERNAME), UnprotectPassword(properties.LoadProperty(KEY_PASSWORD))),
                RootDirectory = properties.LoadProperty(KEY_REMOTE_ROOT_DIRECTORY),
                Timeout = WebDavConstant.DEFAULT_TIMEOUT
            };

            return webDavClientParams;
        }

        public bool Save()
        {
            try
            {
                // The folder may not exist yet for a new account, so it is created before writing.
                if (!Directory.Exists(LocalFolder))
                {
                    Directory.CreateDirectory(LocalFolder);
                }
                properties.Save();
            }
            catch (Exception e)
            {
                // Any failure is logged at debug level and reported only as false.
                LogHelper.UILogger.Debug("WebDavCachedAccountInfo Save()", e);
                return false;
            }

            return true;
        }

        public void Delete()
        {
            try
            {
                // Rebuilds the file name from the stored user name, matching the name chosen by
                // the first constructor; the host folder itself is kept.
                string cacheDatFile = Path.Combine(LocalFolder, properties.LoadProperty(KEY_USERNAME) + ".dat");
                if (File.Exists(cacheDatFile))
                {
                    File.Delete(cacheDatFile);
                }
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed; callers get no signal.
                LogHelper.UILogger.Debug("WebDavCachedAccountInfo Delete()", e);
            }
        }
    }
}
