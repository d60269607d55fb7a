/*
 * Lists backup kinds with explicit values 0 to 8. File and drive kinds share one numbering, with
 * eNoBackup at 7.
 */
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [TypeIdentifier("BAA3CE76-BD91-4F6F-B863-516D67CCD25A", "NBEngineLib.NBBackupType")]
    public enum NBBackupType
    {
        eFileNormalBackup = 0,
        eFileIncrementalBackup = 1,
        eFileUpdateBackup = 2,
        eFileDifferentialBackup = 3,
        eDriveNormalBackup = 4,
        eDriveIncrementalBackup = 5,
        eFileSync = 6,
        eNoBackup = 7,
        eFileSmartBackup = 8
    }
}
