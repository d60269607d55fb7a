// Stand-in for the old backup engine's COM server (NBEngineLib coclasses). The old engine read
// the job and catalogue formats of earlier versions, which are not available here: its loaders
// report every old file as unreadable (so migration and old-format restores end cleanly), the
// engine answers the drive-type query from the system, and no old installation is reported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    [Guid("45632D94-A8C2-474F-924E-3F643D943C38")]
    public class NBEngine : INBEngine
    {
        public bool InitInstance(string bstrLanguageName, string bstrThreeLetterWindowsLanguageName)
        {
            return true;
        }

        public bool ExitInstance()
        {
            return true;
        }

        /// <summary>The drive type of a root as a boxed uint; null for other queries.</summary>
        public object ExecuteQuery(QUERY_TYPE eType, object vParam)
        {
            if (eType == QUERY_TYPE.QUERY_GET_DRIVE_TYPE)
            {
                DriveInfo drive = Utilities.Common.Utility.GetDriveOfPath(vParam as string);
                return (uint)(drive != null ? drive.DriveType : DriveType.Unknown);
            }
            return null;
        }

        public _InstalledBIUInfo InstalledBIUInfo
        {
            get { return new _InstalledBIUInfo { isInstalled = 0 }; }
        }
    }

    /// <summary>The loader of old job and catalogue files: no old format can be read here.</summary>
    [Guid("28CF9047-D7B4-49EA-9FEE-FAC84801909B")]
    public class JobData : IJobData
    {
        public dynamic GetProperty(NB_JOBDATA_PROPERTY_TYPE eType)
        {
            return null;
        }

        public object GetCollection(NB_JOBDATA_COLLECTION_TYPE eType)
        {
            return null;
        }

        public NB_ERROR_CODE Load(READ_DATA_TYPES eType, object vValue, object vCreateThread, object vReadTree)
        {
            return File.Exists(vValue as string) ? NB_ERROR_CODE.EC_INVALID_BACKUP_FILE : NB_ERROR_CODE.EC_INVALID_FILE_PATH;
        }

        /// <summary>The .nbi an archive of the HDD backup stand-in holds, copied out; "" when it holds none.</summary>
        public object ExtactNbiFromNba(string bstrNbaFilePath, string bstrExtratTo)
        {
            return NorveTor.Native.HDDArchive.ExtractIndexFile(bstrNbaFilePath, ".nbi", bstrExtratTo);
        }
    }

    public class OldJobData : JobData
    {
    }

    public class DriveJobData : JobData
    {
    }

    [Guid("E2C2C754-98C1-4CAB-9C12-5D2DC26885B2")]
    public class NBCollection : INBCollection
    {
        private readonly List<object> items = new List<object>();

        public ulong GetCount()
        {
            return (ulong)items.Count;
        }

        public dynamic At(ulong uIndex)
        {
            return items[(int)uIndex];
        }

        public void Add(object vValue)
        {
            items.Add(vValue);
        }

        public void Clear()
        {
            items.Clear();
        }
    }

    public class PathItem : IPathItem
    {
        private readonly Dictionary<NB_PATH_ITEM_PROPERTY, object> properties = new Dictionary<NB_PATH_ITEM_PROPERTY, object>();

        public object GetProperty(NB_PATH_ITEM_PROPERTY eType)
        {
            object value;
            return properties.TryGetValue(eType, out value) ? value : null;
        }

        public void SetProperty(NB_PATH_ITEM_PROPERTY eType, object vValue)
        {
            properties[eType] = vValue;
        }
    }

    public class PathListItem : IPathListItem
    {
        private readonly Dictionary<NB_PATHLIST_ITEM_PROPERTY, object> properties = new Dictionary<NB_PATHLIST_ITEM_PROPERTY, object>();
        private readonly Dictionary<NB_PATHLIST_ITEM_COLLECTION, object> collections = new Dictionary<NB_PATHLIST_ITEM_COLLECTION, object>();

        public object GetProperty(NB_PATHLIST_ITEM_PROPERTY eType)
        {
            object value;
            return properties.TryGetValue(eType, out value) ? value : null;
        }

        public void SetProperty(NB_PATHLIST_ITEM_PROPERTY eType, object vValue)
        {
            properties[eType] = vValue;
        }

        public object GetCollection(NB_PATHLIST_ITEM_COLLECTION eType)
        {
            object value;
            return collections.TryGetValue(eType, out value) ? value : null;
        }

        public void SetCollection(NB_PATHLIST_ITEM_COLLECTION eType, object pCollection)
        {
            collections[eType] = pCollection;
        }
    }

    public class DriveBackupItem
    {
        private readonly Dictionary<NB_DRIVEBACKUPITEM_PROPERTY_TYPE, object> properties = new Dictionary<NB_DRIVEBACKUPITEM_PROPERTY_TYPE, object>();

        public object GetProperty(NB_DRIVEBACKUPITEM_PROPERTY_TYPE eType)
        {
            object value;
            return properties.TryGetValue(eType, out value) ? value : null;
        }
    }
}
