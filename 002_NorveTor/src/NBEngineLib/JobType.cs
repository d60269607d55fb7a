/*
 * Lists job schedules and job kinds as integers matching a COM type library enum. The values are
 * not contiguous.
 */
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier("BAA3CE76-BD91-4F6F-B863-516D67CCD25A", "NBEngineLib.JobType")]
    public enum JobType
    {
        eJobOnce,
        eJobDaily,
        eJobWeekly,
        /// <summary>
        /// Value 3 is skipped, so eJobOnIdle is 5, eJobAtSystemStart 6 and eJobAtLogon 7.
        /// </summary>
        eJobMonthly = 4,
        eJobOnIdle,
        eJobAtSystemStart,
        eJobAtLogon,
        /// <summary>
        /// No member takes 8 or 9. The members after this count up from 10, so eJobMergeFileBackup
        /// is 32.
        /// </summary>
        eJobNoType = 10,
        eJobOnDirChange,
        eJobAutoBackup,
        eJobFileRestore,
        eJobDelete,
        eJobCreateBootDisc,
        eJobDriveRestore,
        eJobFileVerify,
        eJobDriveVerify,
        eJobDriveClone,
        eJobSynchronize,
        eJobCreateFiles,
        eJobCreateSyncClient,
        eJobCreateAutoBackupClient,
        eJobImport,
        eJobExport,
        eJobOnPlugDeviceIn,
        eJobMergeDriveBackup,
        eJobOneClickBackup,
        eJobHourly,
        eJobMonthlyDOW,
        eJobContinuousFileBackup,
        eJobMergeFileBackup
    }
}
