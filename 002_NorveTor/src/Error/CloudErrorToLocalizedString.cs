/*
 * Turns a CloudServiceException into a message for the user by switching on its ErrorCode and
 * loading a localized string through ResourceProvider. There are two variants, one for general
 * cloud operations and one for login, and they handle out-of-space and authentication failures
 * differently. Both return string.Empty for a null exception and for any code that has no case.
 */
using Utilities.Common;
using BackItUp.OnlineService;
using BackItUp.Network.Common;

namespace NorveTor.Error
{
    public class CloudErrorToLocalizedString
    {

        /// <summary>
        /// ERROR_LOGIN_FORBIDDEN, every unlisted code and a null exception all leave the result as
        /// string.Empty, so an empty return means no message was chosen.
        /// </summary>
        public static string GetLocalizedError(CloudServiceException ex)
        {
            string localizedErrorMessage = string.Empty;
            if (ex != null)
            {
                switch (ex.ErrorCode)
                {
                    case OnlineServiceErrors.ERROR_NETWORK_DISCONNECTION:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_INTERNET_DISCONNECTION");
                        break;

                    case OnlineServiceErrors.ERROR_NETWORK_TIMEOUT:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_ERROR_INTERNET_TIMEOUT");
                        break;

                    case OnlineServiceErrors.ERROR_OUTOFSPACE:
                        // Out-of-space shows the full-drive text only when FileAPI.IsDiskFull
                        // recognises the inner exception as a full disk. Otherwise it falls back
                        // to the generic unknown-backup text.
                        if (FileAPI.IsDiskFull(ex.InnerException) == true)
                        {
                            localizedErrorMessage = ResourceProvider.LoadString("IDS_DRIVE_NOT_ENOUGH_SPACE");
                        }
                        else
                        {
                            localizedErrorMessage = ResourceProvider.LoadString("IDS_BACKUP_UNKNOWN_ERROR");
                        }
                        break;

                    case OnlineServiceErrors.ERROR_AUTHENTICATION_FAILED:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_NETWORK_AUTHENTICATION");
                        break;
                        
                    case OnlineServiceErrors.ERROR_INVALID_FILE_VERSION:
                        // The exception's own Message is returned as is and is not looked up in
                        // the resources.
                        localizedErrorMessage = ex.Message;
                        break;
                        
                    // Falls through into default, so a forbidden login produces an empty message
                    // here.
                    case OnlineServiceErrors.ERROR_LOGIN_FORBIDDEN:
                    default:
                        break;
                }
            }
            return localizedErrorMessage;
        }

        /// <summary>
        /// Differs from GetLocalizedError in two cases. Out-of-space always gives the generic
        /// unknown-error text without checking the inner exception. Authentication failure returns
        /// the exception's Message instead of the localized authentication string.
        /// </summary>
        public static string GetLocalizedLoginError(CloudServiceException ex)
        {
            string localizedErrorMessage = string.Empty;
            if (ex != null)
            {
                switch (ex.ErrorCode)
                {
                    case OnlineServiceErrors.ERROR_NETWORK_DISCONNECTION:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_INTERNET_DISCONNECTION");
                        break;

                    case OnlineServiceErrors.ERROR_NETWORK_TIMEOUT:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_ERROR_INTERNET_TIMEOUT");
                        break;

                    case OnlineServiceErrors.ERROR_OUTOFSPACE:
                        localizedErrorMessage = ResourceProvider.LoadString("IDS_BACKUP_UNKNOWN_ERROR");
                        break;

                    case OnlineServiceErrors.ERROR_INVALID_FILE_VERSION:
                    case OnlineServiceErrors.ERROR_AUTHENTICATION_FAILED:
                        localizedErrorMessage = ex.Message;
                        break;

                    default:
                        break;
                }
            }
            return localizedErrorMessage;
        }
    }
}
