/*
 * Maps result codes from the NBEngineLib engine to the application's ErrorCode. The result starts
 * as UnknownError, so any code without a case keeps that value. Both success variants become
 * ErrorOK, success with warning becomes ErrorPartiallyCompleted, and I/O issues and directory
 * creation failures both become IOError. The conversion keeps no state, so it can be called
 * repeatedly with the same result.
 */
using NBEngineLib;

namespace NorveTor.Error
{
    class NBErrorCodeConverter
    {
        public static ErrorCode Convert(NB_ERROR_CODE nbErrorCode)
        {
            ErrorCode errorCode = ErrorCode.UnknownError;
            switch (nbErrorCode)
            {
                case NB_ERROR_CODE.EC_SUCCESS:
                    errorCode = ErrorCode.ErrorOK;
                    break;
                case NB_ERROR_CODE.EC_SUCCESS_BUT_DO_NOTHING:
                    errorCode = ErrorCode.ErrorOK;
                    break;
                case NB_ERROR_CODE.EC_SUCCESS_WITH_WARNING:
                    errorCode = ErrorCode.ErrorPartiallyCompleted;
                    break;
                case NB_ERROR_CODE.EC_ABORT_BY_USER:
                    errorCode = ErrorCode.UserAbort;
                    break;
                case NB_ERROR_CODE.EC_FAILED:
                    errorCode = ErrorCode.Failed;
                    break;
                case NB_ERROR_CODE.EC_INVALID_FILE_PATH:
                    errorCode = ErrorCode.InvalidPath;
                    break;
                case NB_ERROR_CODE.EC_INVALID_BACKUP_FILE:
                    errorCode = ErrorCode.InvalidArchiveFile;
                    break;
                case NB_ERROR_CODE.EC_INVALID_PASSWORD:
                    errorCode = ErrorCode.InvalidPassword;
                    break;
                case NB_ERROR_CODE.EC_FIRST_ARCHIVE_NEED:
                    errorCode = ErrorCode.NotFirstArchive;
                    break;
                case NB_ERROR_CODE.EC_LAST_ARCHIVE_NEED:
                    errorCode = ErrorCode.NotLastArchive;
                    break;
                case NB_ERROR_CODE.EC_OUT_OF_MEMORY:
                    errorCode = ErrorCode.OutOfMemory;
                    break;
                case NB_ERROR_CODE.EC_SOURCE_NOT_AVAILABLE:
                    errorCode = ErrorCode.SourceNotExist;
                    break;
                case NB_ERROR_CODE.EC_TARGET_NOT_AVAILABLE:
                    errorCode = ErrorCode.TargetNotExist;
                    break;
                case NB_ERROR_CODE.EC_NO_ENOUGH_SPACE:
                    errorCode = ErrorCode.OutOfSpace;
                    break;
                case NB_ERROR_CODE.EC_IO_ISSUE:
                    errorCode = ErrorCode.IOError;
                    break;
                case NB_ERROR_CODE.EC_DIRECTORY_CREATION_FAILED:
                    errorCode = ErrorCode.IOError;
                    break;
                case NB_ERROR_CODE.EC_OUT_OF_FAT32_FILE_SIZE_LIMIT:
                    // A restore that hits the FAT32 file size limit gets its own code so it can be
                    // reported separately from other I/O errors.
                    errorCode = ErrorCode.RestoreErrorFat32;
                    break;
                case NB_ERROR_CODE.EC_ACCESS_DENIED:
                    errorCode = ErrorCode.AccessDenied;
                    break;
                // Version mismatch and dirty backup have no mapping and fall through with
                // UnknownError.
                case NB_ERROR_CODE.EC_VERSION_DISMATCH:
                    break;
                case NB_ERROR_CODE.EC_DIRTY_BACKUP:
                    break;
                default:
                    break;
            }

            return errorCode;
        }
    }
}
