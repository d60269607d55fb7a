/*
 * Defines the numeric result codes for backup, sync, disc-burn, restore and online operations.
 * Most members carry a DescriptionAttribute that holds a string key. General codes run from 0 to
 * 37. The sync, burn, restore and online groups open at 200, 300, 400 and 500, and each group is
 * bounded by a Start and an End marker, so a code's group can be found by comparing it with those
 * two values. Several codes share one key, so text picked by key alone cannot tell them apart.
 * Five extra names stand for success at 0.
 */
namespace NorveTor.Error
{
    public enum ErrorCode
    {
        /// <summary>
        /// Zero means success. Every later member without an explicit value takes the previous
        /// value plus one, so inserting a member anywhere in this run renumbers every member after
        /// it, up to DatabaseOperationError.
        /// </summary>
        ErrorOK = 0,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_PARTIALLY_COMPLETED")]
        ErrorPartiallyCompleted,
        [System.ComponentModel.Description("IDS_BACKUP_UNKNOWN_ERROR")]
        UnknownError,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_EXCEPTION")]
        ExceptionHappened,
        /// <summary>
        /// Value 4, and unlike its neighbours it carries no DescriptionAttribute.
        /// </summary>
        VersionDismatch,
        [System.ComponentModel.Description("IDS_JOB_ALREADY_EXISTS")]
        JobAlreadyExisted,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ABORTED")]
        UserAbort,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_TEMP_ABORTED")]
        TempAbortForOtherJob,
        [System.ComponentModel.Description("IDS_INTERNET_DISCONNECTION")]
        NetworkDisconnected,
        [System.ComponentModel.Description("IDS_RECOMMEND_CLOUD_UPGRADE")]
        CloudUpgrade,
        [System.ComponentModel.Description("IDS_FILE_BEING_USED_BY_ANOTHER_PROCESS")]
        FileInUsed,
        [System.ComponentModel.Description("IDS_VERIFY_OUT_MEM")]
        OutOfMemory,
        [System.ComponentModel.Description("IDS_DRIVE_NOT_ENOUGH_SPACE")]
        OutOfSpace,
        [System.ComponentModel.Description("IDS_VERIFY_IO_ERR")]
        IOError,
        [System.ComponentModel.Description("IDS_JOB_STATUS_FAILED")]
        Failed,

        /// <summary>
        /// The full DescriptionAttribute name is the same attribute as the short Description form
        /// used on the other members; this member is 15.
        /// </summary>
        [System.ComponentModel.DescriptionAttribute("IDS_BACKUP_PARTIALLY_COMPLETED_OPENERROR_PART1")]
        SourceSharingViolation,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_BACKUP_NOTLOGIN")]
        NotLogin,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_LOGIN_USER_NOT_MATCH")]
        CurrentUserNotCreatedUser,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SUBSCRIPTION_OUT_OF_DATE")]
        SubscriptionOutOfDate,
        [System.ComponentModel.Description("IDS_INVALID_PATH")]
        InvalidPath,
        [System.ComponentModel.Description("IDS_INVALID_ARCHIVE_FILE")]
        InvalidArchiveFile,
        [System.ComponentModel.Description("IDS_INVALID_PASSWORD")]
        InvalidPassword,
        [System.ComponentModel.Description("IDS_NOT_LAST_ARCHIVE")]
        NotLastArchive,
        [System.ComponentModel.Description("IDS_NOT_FIRST_ARCHIVE")]
        NotFirstArchive,
        [System.ComponentModel.Description("IDS_REASON_BACKUP_SOURCE_NOT_EXIST")]
        SourceNotExist,
        [System.ComponentModel.Description("IDS_REASON_BACKUP_TARGET_NOT_AVAILABLE")]
        TargetNotExist,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_NAS_CANNOT_ACCESSED_TRY_OPEN")]
        NASCannotAccessed,
        [System.ComponentModel.Description("IDS_UNABLE_TO_CREATE_DIRECTORY")]
        DirectoryCreatedFailed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BATTERY_LOW")]
        BatteryLow,
        [System.ComponentModel.Description("IDS_TARGET_PATH_IS_NOT_AVAILABLE")]
        TargetPathIsNotAvailable,
        [System.ComponentModel.Description("IDS_BACKUP_NOT_ENOUGH_SPACE")]
        BackupOutOfSpace,
        [System.ComponentModel.Description("IDS_RESTORE_NAS_CANNOT_REACH")]
        RestoreNasCannotReach,
        /// <summary>
        /// DatabaseError (32) and DatabaseCorrupt (33) share their key with OnlineLocalError (508),
        /// so the key alone does not show which of the three occurred.
        /// </summary>
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_LOCAL_ERROR")]
        DatabaseError,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_LOCAL_ERROR")]
        DatabaseCorrupt,
        [System.ComponentModel.Description("IDS_TASK_SCHEDULE_ACCESS_DENIED")]
        AccessDenied,
        [System.ComponentModel.Description("IDS_REASON_BACKUP_SOURCE_MISSING")]
        BackupSourceMissing,
        [System.ComponentModel.Description("IDS_NOT_ENOUGH_SPACE_WITH_PATH")]
        OutOfSpaceWithPath,
        /// <summary>
        /// Last general code, at 37; no member uses the values 38 to 199.
        /// </summary>
        [System.ComponentModel.Description("IDS_DATABASE_OPERATION_FAILED")]
        DatabaseOperationError,

        /// <summary>
        /// Opens the sync group: its members run from 201 to 208, and ESyncEnd at 299 closes the
        /// group, so members appended after 208 stay inside it up to 298.
        /// </summary>
        ESyncStart = 200,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_PATHS_NOT_EXISTS")]
        ESyncPathIsNotFound,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_SOURCE_PATH_CANNOT_ACCESSED")]
        ESyncSourcePathIsNotAccessable,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_TARGET_PATH_CANNOT_ACCESSED")]
        ESyncTargetPathIsNotAccessable,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_COPY_FAILED")]
        ESyncCopyItemFailed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_COPY_FAILED_NO_RIGHTS")]
        ESyncCopyItemFailedDueToRights,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SYNC_COPY_FAILED_PATH_IS_TOO_LONG_EX")]
        ESyncPathIsTooLong,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_FAT32")]
        ESyncLargeFileCopyInFAT32Exception,
        [System.ComponentModel.Description("IDS_VERIFY_WRNG_PER")]
        ESyncInvalidParameter,
        ESyncEnd = 299,

        /// <summary>
        /// Burn members run from 301 to 307. The first six share IDS_REASON_OPERATION_BURN_ERROR,
        /// so only the enum value tells them apart.
        /// </summary>
        BurnErrorStart = 300,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorUnknownCDFormat,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorInvalidDrive,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorFailed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorFunctionNotAllowed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorDriveNotAllowed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_BURN_ERROR")]
        BurnErrorBadMessageFile,
        [System.ComponentModel.Description("IDS_MDISC_CAPABILITY_MESSAGE")]
        BurnErrorUnsupportedMilleniaDisc,
        /// <summary>
        /// Closes the burn group at 399.
        /// </summary>
        BurnErroEnd = 399,

        /// <summary>
        /// Restore members run from 401 to 411. Six of them share
        /// IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT, and RestoreSourceDataCorrupted (408) reuses
        /// the general InvalidArchiveFile key.
        /// </summary>
        RestoreErrorStart = 400,
        [System.ComponentModel.Description("IDS_RESTRICTIONCHECK")]
        RestoreErrorFat32,
        [System.ComponentModel.Description("IDS_RESTORE_TAPEFORMATNOTSUPPORTED")]
        RestoreTapeFormatNotSupported,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreTargetPartitionTypeIncorrect,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreBackupPartitionIsFAT32,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreBackupPartitionIsexFAT,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreBackupPartitionIsNTFS,
        [System.ComponentModel.Description("IDS_RESTORE_SOURCEDATABADBOOT")]
        RestoreSourceDataBadBoot,
        [System.ComponentModel.Description("IDS_INVALID_ARCHIVE_FILE")]
        RestoreSourceDataCorrupted,
        [System.ComponentModel.Description("IDS_RESTORE_READFATSECTORFAILED")]
        RestoreReadFatSectorFailed,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreTargetPartitionTypeErrorToNTFS,
        [System.ComponentModel.Description("IDS_RESTORE_TARGETPARTITIONTYPEINCORRECT")]
        RestoreTargetPartitionTypeErrorToESFAT,
        RestoreErrorEnd = 499,

        /// <summary>
        /// OnlineErrorOriginal is 501 and carries no key; the keyed members run from 502 to 511,
        /// and OnlineNotAuthorized (503) reuses the same key as the general NotLogin (16).
        /// </summary>
        OnlineErrorStart = 500,
        OnlineErrorOriginal,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_UNKNOWN_ERROR")]
        OnlineUnknownError,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_BACKUP_NOTLOGIN")]
        OnlineNotAuthorized,
        [System.ComponentModel.Description("IDS_NSS_BACKUP_SPACE_FULL")]
        OnlineInsufficientSpace,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_MAINTENANCE_MODE")]
        OnlineInMentanceMode,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_RETRY_FAILED")]
        OnlineRetryFailed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_SERVER_ERROR")]
        OnlineServerError,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_ONLINE_LOCAL_ERROR")]
        OnlineLocalError,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_UPLOAD_TO_ONLINE_FAILED")]
        OnlineUploadFailed,
        [System.ComponentModel.Description("IDS_REASON_OPERATION_DOWNLOAD_FROM_ONLINE_FAILED")]
        OnlineDownloadFailed,
        [System.ComponentModel.Description("IDS_REASON_REMOTE_WEBDAV_FORBIDDEN")]
        OnlineWebDavForbidden,
        OnlineErrorEnd = 599,

        /// <summary>
        /// Other names of success that callers use.
        /// </summary>
        NoError = ErrorOK,
        /// <summary>
        /// Success, Succeeded, Ok and None are also 0, so comparing with any of the six names tests
        /// for success, but turning the value 0 into text may yield any one of those names.
        /// </summary>
        Success = ErrorOK,
        Succeeded = ErrorOK,
        Ok = ErrorOK,
        None = ErrorOK
    }
}
