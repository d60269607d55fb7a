/*
 * Translates the native Extension_ErrorInfo record into the application's ErrorCode and builds a
 * display message from it. GetErrorMessage first calls Convert, then loads the localized template
 * for the resulting code through JobErrorToLocalizedString. For a few partition-type codes it then
 * formats szExtensionString1 into that template. For volume-verify errors, Convert reads the same
 * szExtensionString1 to tell which file system the native side reported.
 */
using NorveTor.Native;

namespace NorveTor.Error
{
    class ExtensionErrorCodeConverter
    {
        // verify hard disk partition type
        private const string DISK_TYPE_ESFAT = "ESFAT";
        /// <summary>
        /// Both names are matched case-insensitively as substrings of szExtensionString1. The ESFAT
        /// test runs first, so a string that contains both names maps to the exFAT code.
        /// </summary>
        private const string DISK_TYPE_NTFS = "NTFS";

        /// <summary>
        /// Convert ExtensionErrorNative.Extension_ErrorInfo to ErrorCode
        /// </summary>
        /// <param name="errorInfo">error info from ExtensionDataInfo</param>
        /// <returns>internal error code</returns>
        public static ErrorCode Convert(ExtensionErrorNative.Extension_ErrorInfo errorInfo)
        {
            ErrorCode errorCode = ErrorCode.UnknownError;

            // The raw nErrorCode is cast to the native enum. Any value without a case reaches
            // default and gives UnknownError.
            switch ((ExtensionErrorNative.Extension_Errorcode)errorInfo.nErrorCode)
            {
                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_OK:
                    errorCode = ErrorCode.ErrorOK;
                    break;

                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_UNKNOWN:
                    errorCode = ErrorCode.UnknownError;
                    break;

                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_SOURCEDATA_CORRUPTED:
                    errorCode = ErrorCode.RestoreSourceDataCorrupted;
                    break;

                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_RESTORE_DRIVE_VOLUME_VERIFY_ERROR:
                    // Both sides are lowercased before the substring test. Example: "NTFS Volume"
                    // becomes "ntfs volume", which does not contain "esfat" but does contain
                    // "ntfs", so the result is RestoreBackupPartitionIsNTFS.
                    if (errorInfo.szExtensionString1.ToLower().Contains(DISK_TYPE_ESFAT.ToLower()))
                    {
                        errorCode = ErrorCode.RestoreBackupPartitionIsexFAT;
                    }
                    else if (errorInfo.szExtensionString1.ToLower().Contains(DISK_TYPE_NTFS.ToLower()))
                    {
                        errorCode = ErrorCode.RestoreBackupPartitionIsNTFS;
                    }
                    else
                    {
                        // Neither file-system name appears in the extension string.
                        errorCode = ErrorCode.RestoreTargetPartitionTypeIncorrect;
                    }
                    break;

                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_RESTORE_FSERR_BAD_BOOT:
                    errorCode = ErrorCode.RestoreSourceDataBadBoot;
                    break;

                case ExtensionErrorNative.Extension_Errorcode.ERRORCODE_RESTORE_FSERR_READ_FAULT:
                    errorCode = ErrorCode.RestoreReadFatSectorFailed;
                    break;

                default:
                    errorCode = ErrorCode.UnknownError;
                    break;
            }

            return errorCode;
        }

        public static string GetErrorMessage(ExtensionErrorNative.Extension_ErrorInfo errorInfo)
        {
            // The code must be derived first because it selects which localized template is loaded
            // and whether formatting follows.
            ErrorCode errorCode = ExtensionErrorCodeConverter.Convert(errorInfo);
            string message = JobErrorToLocalizedString.GetLocalizedError(errorCode);

            // Only these four codes get szExtensionString1 substituted into their {0} slot. Of
            // them, Convert itself yields only RestoreBackupPartitionIsexFAT and
            // RestoreTargetPartitionTypeIncorrect. RestoreBackupPartitionIsNTFS is not listed, so
            // its template is returned as loaded.
            switch (errorCode)
            {
                case ErrorCode.RestoreBackupPartitionIsexFAT:
                case ErrorCode.RestoreTargetPartitionTypeErrorToNTFS:
                case ErrorCode.RestoreTargetPartitionTypeErrorToESFAT:
                case ErrorCode.RestoreTargetPartitionTypeIncorrect:
                    message = string.Format(message, errorInfo.szExtensionString1);
                    break;

                default:
                    break;
            }

            return message;
        }
    }
}
