/*
 * Static helpers for the cloud layer. They map between CloudStorageProvider and OnlineTarget
 * values, build portal links with optional session, locale and affiliation query parameters, and
 * give display names and local folder paths for each provider. They also decide when two accounts
 * count as the same or similar, which CloudManager uses to find, add and remove accounts. Each
 * comparison matches emails case-insensitively and compares a different mix of provider, target
 * and host.
 */
using System;
using System.Text;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net;

using Alphaleonis.Win32.Filesystem;

using BackItUp.OnlineService;
using BackItUp.NLogger;
using Utilities.Common;
using BackItUp.Network.Common;

using NorveTor.Models;

namespace NorveTor.Cloud
{
    public static class CloudHelper
    {
        /// <summary>
        /// Names become link path segments, with underscores turned into hyphens; for example,
        /// reset_password becomes "reset-password".
        /// </summary>
        public enum ShortenerUrlKeyword
        {
            login = 0,
            register,
            reset_password,
            account,
            upgrade,
            webclient,
            download,
            download_android,
            download_gm,
            video_welcome,
            terms,
            privacy,
            support_tutorials,
        }

        private const string CloudWebUrl = "https://my.portal.example/";

        /// <summary>
        /// Produces the base URL plus "r/" plus the keyword, followed by any query parameters. For
        /// example, download_android, signed in, with language true, a "de-DE" UI culture and no
        /// affiliation id gives ".../r/download-android?sid=&lt;session&gt;&amp;locale=de-DE". The
        /// first parameter added gets '?' and each later one gets '&amp;', decided by whether the
        /// builder is still empty.
        /// </summary>
        public static string GetShortenerUrl(ShortenerUrlKeyword eKeyword, bool sessionID = true, bool language = false)
        {                        
            EllemexUser user = DataManager.MyCloudInstance.User as EllemexUser;
            string sValue = eKeyword.ToString();
            if (string.IsNullOrEmpty(sValue))
            {
                throw new ArgumentNullException("Please input the Url Keyword defined in ShortenerUrlKeyword.");
            }
            
            sValue = sValue.Replace('_', '-');

            StringBuilder strBuilder = new StringBuilder();

            // The session id is added only when it is requested, a user exists, the user is signed
            // in and the id is not empty.
            if (sessionID && DataManager.MyCloudInstance.User != null && DataManager.MyCloudInstance.IsSignedIn && !string.IsNullOrEmpty(user.Session_Id))
            {
                strBuilder.Append(strBuilder.Length == 0 ? "?" : "&");
                strBuilder.Append("sid=");
                strBuilder.Append(user.Session_Id);
            }

            if (language && Thread.CurrentThread != null && Thread.CurrentThread.CurrentUICulture != null && !string.IsNullOrEmpty(Thread.CurrentThread.CurrentUICulture.ToString()))
            {
                strBuilder.Append(strBuilder.Length == 0 ? "?" : "&");
                strBuilder.Append("locale=");
                strBuilder.Append(Thread.CurrentThread.CurrentUICulture.ToString());
            }

            // The affiliation id is appended whenever one is stored, whatever the two flags are.
            string affiliationID = Utility.GetAffiliationIDFromRigister();
            if (!string.IsNullOrEmpty(affiliationID))
            {
                strBuilder.Append(strBuilder.Length == 0 ? "?" : "&");
                strBuilder.Append("aid=");
                strBuilder.Append(affiliationID);
            }

            return CloudHelper.CloudWebUrl + "r/" + sValue + strBuilder.ToString();
        }

        public static string BrowseFolder(string title, string defaultPath = null)
        {
            return null;
        }

        /// <summary>
        /// The localized cloud name with a trailing backslash, used as the first segment of local
        /// display paths.
        /// </summary>
        public static string GetRootPath()
        {
            return ResourceProvider.LoadString("IDS_ELLEMEX_CLOUD_NAME") + "\\";
        }

        /// <summary>
        /// Normally gives root\Ellemex BackItUp\&lt;host name&gt;. If building that path throws,
        /// for example when the host name cannot be read, the error is logged and a fixed two-level
        /// path without the host name is returned.
        /// </summary>
        public static string GetDefaultPath()
        {
            string strDefaultPath = null;
            try
            {
                strDefaultPath = Path.Combine(CloudHelper.GetRootPath(), "Ellemex BackItUp", System.Net.Dns.GetHostName());
            }
            catch (Exception ex)
            {
                LogHelper.UILogger.Error("GetDefaultPath Failed", ex);
                strDefaultPath = Path.Combine("Ellemex Online Storage", "Ellemex BackItUp");
            }

            return strDefaultPath;
        }

        /// <summary>
        /// Returns an empty string for providers without a local folder, including Ellemex.
        /// </summary>
        public static string GetDirRootPathWithCloudLevel(CloudStorageProvider cloudStorage)
        {
            string strDirName = string.Empty;
            // These are the folders CloudManager.Load scans for saved account subfolders. The
            // empty result for other providers is never scanned.
            switch (cloudStorage)
            {
                case (CloudStorageProvider.Google):
                    strDirName = FolderDefine.GoogleCloudFolder;
                break;

                case CloudStorageProvider.Amazon:
                    strDirName = FolderDefine.AmazonCloudFolder;
                break;

                case CloudStorageProvider.Microsoft:
                    strDirName = FolderDefine.OneDriveCloudFolder;
                break;
            }

            return strDirName;
        }

        /// <summary>
        /// Any target not mapped below, including every WebDav kind, maps to Ellemex.
        /// </summary>
        public static CloudStorageProvider ConvertOnlineTargetToProvider(OnlineTarget onlineTarget)
        {
            CloudStorageProvider eCloudStorageProvider = CloudStorageProvider.Ellemex;
            // Only the three named services have cases; every other target, the Ellemex cloud
            // included, takes the default.
            switch (onlineTarget)
            {
                case OnlineTarget.AmazonCloud:
                    eCloudStorageProvider = CloudStorageProvider.Amazon;
                    break;

                case OnlineTarget.GoogleDrive:
                    eCloudStorageProvider = CloudStorageProvider.Google;
                    break;

                case OnlineTarget.OneDrive:
                    eCloudStorageProvider = CloudStorageProvider.Microsoft;
                    break;

                default:
                    eCloudStorageProvider = CloudStorageProvider.Ellemex;
                    break;
            }

            return eCloudStorageProvider;
        }

        /// <summary>
        /// Providers without a case map to EllemexCloud. This is not a full inverse of
        /// ConvertOnlineTargetToProvider.
        /// </summary>
        public static OnlineTarget ConvertProviderToOnlineTarget(CloudStorageProvider provider)
        {
            OnlineTarget eOnlineTarget = OnlineTarget.EllemexCloud;
            // Because the WebDav kinds map to Ellemex in the other direction, a round trip turns
            // any WebDav target into EllemexCloud.
            switch (provider)
            {
                case CloudStorageProvider.Amazon:
                    eOnlineTarget = OnlineTarget.AmazonCloud;
                    break;

                case CloudStorageProvider.Google:
                    eOnlineTarget = OnlineTarget.GoogleDrive;
                    break;

                case CloudStorageProvider.Microsoft:
                    eOnlineTarget = OnlineTarget.OneDrive;
                    break;
            }

            return eOnlineTarget;
        }

        /// <summary>
        /// This Cloud Object is equal
        /// </summary>
        public static bool IsSameCloudAccount(IMyCloud cloud1, IMyCloud cloud2)
        {
            // Interfaces cannot overload ==, so this is reference equality: true only for the same
            // instance or for two nulls.
            return cloud1 == cloud2;
        }

        /// <summary>
        /// Email and provider are equal
        /// </summary>
        public static bool IsSimilarCloudAccount(IMyCloud cloud1, IMyCloud cloud2)
        {
            bool bIsEqual = false;
            if (cloud1 != null && cloud2 != null)
            {
                bool isEmailEqual = false;
                string strEmail1 = cloud1.GetEmail();
                string strEmail2 = cloud2.GetEmail();
                // If both emails are null or empty, isEmailEqual stays false, so two accounts
                // without an email are never similar here.
                if (!string.IsNullOrEmpty(strEmail1) || !string.IsNullOrEmpty(strEmail2))
                {
                    isEmailEqual = (0 == string.Compare(strEmail1, strEmail2, true));
                }
                
                bool isProviderEqual = (cloud1.CloudProvider == cloud2.CloudProvider);

                bIsEqual = isEmailEqual && isProviderEqual;
            }
            return bIsEqual;
        }

        /// <summary>
        /// Email and OnlineTarget are equal
        /// </summary>
        public static bool IsSimilarCloudAccount(CloudHelper.CloudAccountComparedEntity comparedEntity1, CloudHelper.CloudAccountComparedEntity comparedEntity2)
        {
            bool bIsEqual = false;
            if (comparedEntity1 != null && comparedEntity2 != null)
            {
                // Unlike the IMyCloud overload, string.Compare treats two null emails as equal, so
                // two entities without emails still match when their targets agree.
                bool isEmailEqual = (0 == string.Compare(comparedEntity1.Email, comparedEntity2.Email, true));

                bool isOnlineTargetEqual = comparedEntity1.OnlineTarget == comparedEntity2.OnlineTarget;

                bIsEqual = isEmailEqual && isOnlineTargetEqual;
            }
            return bIsEqual;
        }

        /// <summary>
        /// Email and OnlineTarget are equal
        /// </summary>
        public static bool IsSimilarCloudAccount(CloudHelper.CloudAccountComparedEntity comparedEntity1, IMyCloud cloud)
        {
            bool bIsEqual = false;
            if (comparedEntity1 != null && cloud != null)
            {
                // Prefers the live user service email, then the cached user, and otherwise
                // compares against an empty string.
                string email = string.Empty;
                if (cloud.CloudService.UserService != null && cloud.CloudService.UserService.User != null && cloud.CloudService.UserService.User.Email != null)
                {
                    email = cloud.CloudService.UserService.User.Email;
                }
                else if (cloud.CachedUser != null && cloud.CachedUser.Email != null)
                {
                    email = cloud.CachedUser.Email;
                }

                bool isEmailEqual = (0 == string.Compare(comparedEntity1.Email, email, true));

                // The cloud's target comes from ConvertProviderToOnlineTarget, which only yields
                // EllemexCloud and the three named services, so an entity with a WebDav target
                // never matches here.
                bool isOnlineTargetEqual = comparedEntity1.OnlineTarget == ConvertProviderToOnlineTarget(cloud.CloudProvider);

                bIsEqual = isEmailEqual && isOnlineTargetEqual;
            }
            return bIsEqual;
        
        }

        /// <summary>
        /// Like the entity overload above, but the host must also match, compared
        /// case-insensitively, so one email can hold separate accounts on different WebDav hosts.
        /// </summary>
        public static bool IsSimilarWebDavCloudAccount(CloudHelper.CloudAccountComparedEntity comparedEntity1, CloudHelper.CloudAccountComparedEntity comparedEntity2)
        {
            bool bIsEqual = false;
            if (comparedEntity1 != null && comparedEntity2 != null)
            {
                bool isEmailEqual = (0 == string.Compare(comparedEntity1.Email, comparedEntity2.Email, true));

                bool isOnlineTargetEqual = comparedEntity1.OnlineTarget == comparedEntity2.OnlineTarget;

                bool isHostEqual = (0 == string.Compare(comparedEntity1.Host, comparedEntity2.Host, true));

                bIsEqual = isEmailEqual && isOnlineTargetEqual && isHostEqual;
            }
            return bIsEqual;
        }

        public class CloudAccountComparedEntity 
        {
            public string Email { get; set; }
            public OnlineTarget OnlineTarget { get; set; }
            public string Host { get; set; }
        }

        /// <summary>
        /// Gives a localized name for each known target. For WebDav_Custom it returns the caller's
        /// reserveName, and for any other value an empty string.
        /// </summary>
        public static string GetCloudNameByOnlineTarget(OnlineTarget onlineTarget, string reserveName)
        {
            string name = string.Empty;
            switch (onlineTarget)
            {
                case OnlineTarget.EllemexCloud:
                    name = ResourceProvider.LoadString("IDS_ELLEMEX_CLOUD_NAME");
                    break;
                case OnlineTarget.AmazonCloud:
                    name = ResourceProvider.LoadString("IDS_ONLINE_AMAZONDRIVE");
                    break;
                case OnlineTarget.OneDrive:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_ONEDRIVE");
                    break;
                case OnlineTarget.GoogleDrive:
                    name = ResourceProvider.LoadString("IDS_STORAGETYPE_GOOGLEDRIVE");
                    break;
                case OnlineTarget.WebDav_pCloud:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_WEBDAV_PCLOUD");
                    break;
                case OnlineTarget.WebDav_QLOUD:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_WEBDAV_QLOUD");
                    break;
                case OnlineTarget.WebDav_MagentaCLOUD:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_WEBDAV_MAGENTACLOUD");
                    break;
                case OnlineTarget.WebDav_HiDrive:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_WEBDAV_HIDRIVE");
                    break;
                case OnlineTarget.WebDav_1And1:
                    name = ResourceProvider.LoadString("IDS_U_STORAGETYPE_WEBDAV_1AND1");
                    break;
                case OnlineTarget.WebDav_Custom:
                    name = reserveName;
                    break;
                default:
                    break;
            }
            return name;
        }

    }
}
