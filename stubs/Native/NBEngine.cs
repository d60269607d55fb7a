// Stand-in for the old backup engine's COM server (NBEngineLib coclasses). The old engine read
// the job and catalogue formats of earlier versions, which are not available here: its loaders
// read only the catalogue the optical-disc stand-in burns (OpticalDisc.cs), answering for it as a
// file backup to an optical disc with its file tree, and report every other file as unreadable
// (so migration and old-format restores end cleanly); the engine answers the drive-type query
// from the system, and no old installation is reported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NorveTor.Migration;
using NorveTor.Native;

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

    /// <summary>The loader of old job and catalogue files: only a disc catalogue can be read here.</summary>
    [Guid("28CF9047-D7B4-49EA-9FEE-FAC84801909B")]
    public class JobData : IJobData
    {
        /// <summary>The version a disc catalogue reads as: the first that no old-format restore rule takes.</summary>
        private const int DiscCatalogueVersion = 150;
        private DiscCatalogue catalogue;

        public dynamic GetProperty(NB_JOBDATA_PROPERTY_TYPE eType)
        {
            if (catalogue == null)
            {
                return null;
            }
            switch (eType)
            {
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPTYPE:
                    return NBBackupType.eFileNormalBackup;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_VERSION:
                    return DiscCatalogueVersion;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOB_IS_ENABLED:
                    return true;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBTYPE:
                    return JobType.eJobOnce;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_TRGMEDIA:
                    return Medium_Type.eCD;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_DISPLAY_NAME:
                    return catalogue.Name;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_JOBNAME:
                    return catalogue.JobId;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_BACKUPDATE:
                    return catalogue.Date;
                // A burn neither compresses nor encrypts.
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSIONLEVEL:
                    return COMPRESSION_LEVEL.COMPRESSION_LEVEL_NONE;
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_COMPRESSION:
                case NB_JOBDATA_PROPERTY_TYPE.NB_JOBDATA_PROPERTY_ENCRYPTION:
                    return false;
                default:
                    return null;
            }
        }

        /// <summary>The source and target path lists and the file tree of a disc catalogue.</summary>
        public object GetCollection(NB_JOBDATA_COLLECTION_TYPE eType)
        {
            if (catalogue == null)
            {
                return null;
            }
            switch (eType)
            {
                case NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_SOURCE_IPATHLISTITEM:
                    return PathList(catalogue.Sources);
                case NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_TARGET_IPATHLISTITEM:
                    return PathList(new List<string> { catalogue.Target });
                case NB_JOBDATA_COLLECTION_TYPE.NB_JOBDATA_COLLECTION_FILEBACKUPITEM:
                    return FileBackupItem.Tree(catalogue);
                default:
                    return null;
            }
        }

        public NB_ERROR_CODE Load(READ_DATA_TYPES eType, object vValue, object vCreateThread, object vReadTree)
        {
            string path = vValue as string;
            catalogue = DiscCatalogue.Load(path);
            return catalogue != null ? NB_ERROR_CODE.EC_SUCCESS
                : File.Exists(path) ? NB_ERROR_CODE.EC_INVALID_BACKUP_FILE : NB_ERROR_CODE.EC_INVALID_FILE_PATH;
        }

        private static INBCollection PathList(List<string> paths)
        {
            var list = new PathListItemWrapper { Paths = paths.Select(path => new PathItemWrapper(path)).ToList() };
            return NBCollectionWrapper.ConvertAll<PathListItemWrapper, IPathListItem>(new List<PathListItemWrapper> { list }, PathListItemWrapper.Converter);
        }

        /// <summary>The .nbi an archive of the HDD backup stand-in holds, copied out; "" when it holds none.</summary>
        public object ExtactNbiFromNba(string bstrNbaFilePath, string bstrExtratTo)
        {
            return HDDArchive.ExtractIndexFile(bstrNbaFilePath, ".nbi", bstrExtratTo);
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
        public object GetProperty(NB_DRIVEBACKUPITEM_PROPERTY_TYPE eType)
        {
            return null;
        }
    }

    /// <summary>
    /// One node of a disc catalogue's file tree, walked by CHILD and NEXT: the top node, then each
    /// folder on the way to a catalogued entry; sizes and write times come from the disc copies.
    /// </summary>
    public class FileBackupItem : IFileBackupItem
    {
        private readonly string path;
        private readonly bool isFolder;
        private readonly DateTime createdUtc;
        private FileBackupItem firstChild;
        private FileBackupItem lastChild;
        private FileBackupItem next;

        private FileBackupItem(string path, bool isFolder, DateTime createdUtc)
        {
            this.path = path;
            this.isFolder = isFolder;
            this.createdUtc = createdUtc;
        }

        internal static FileBackupItem Tree(DiscCatalogue catalogue)
        {
            var top = new FileBackupItem(null, true, DateTime.MinValue);
            var folders = new Dictionary<string, FileBackupItem>();
            foreach (DiscCatalogue.Entry entry in catalogue.Entries)
            {
                Add(top, folders, entry.Path, entry.IsFolder, entry.CreatedUtc);
            }
            return top;
        }

        private static FileBackupItem Add(FileBackupItem top, Dictionary<string, FileBackupItem> folders, string path, bool isFolder, DateTime createdUtc)
        {
            FileBackupItem item;
            if (isFolder && folders.TryGetValue(path, out item))
            {
                return item;
            }
            string parentPath = Path.GetDirectoryName(path);
            FileBackupItem parent = parentPath == null ? top : Add(top, folders, parentPath, true, DateTime.MinValue);
            item = new FileBackupItem(path, isFolder, createdUtc);
            if (parent.lastChild == null)
            {
                parent.firstChild = item;
            }
            else
            {
                parent.lastChild.next = item;
            }
            parent.lastChild = item;
            if (isFolder)
            {
                folders[path] = item;
            }
            return item;
        }

        public dynamic GetProperty(NB_FILEBACKUPITEM_PROPERTY_TYPE eType)
        {
            switch (eType)
            {
                case NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_PATH:
                    return path;
                case NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ATTRIBUTES:
                    return (uint)(isFolder ? FileAttributes.Directory : FileAttributes.Normal);
                case NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_ACTUALSIZE:
                    var copy = new FileInfo(ODDBackupMethods.DiscPath(path ?? string.Empty));
                    return isFolder || !copy.Exists ? 0L : copy.Length;
                case NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_MODIFIEDDATEUTC:
                    return new FileInfo(ODDBackupMethods.DiscPath(path ?? string.Empty)).LastWriteTimeUtc;
                case NB_FILEBACKUPITEM_PROPERTY_TYPE.NB_FILEBACKUPITEM_PROPERTY_CREATEDDATEUTC:
                    return createdUtc;
                default:
                    return null;
            }
        }

        public object GetCollection(NB_FILEBACKUPITEM_COLLECTION_TYPE eType)
        {
            return eType == NB_FILEBACKUPITEM_COLLECTION_TYPE.NB_FILEBACKUPITEM_COLLECTION_CHILD ? firstChild
                : eType == NB_FILEBACKUPITEM_COLLECTION_TYPE.NB_FILEBACKUPITEM_COLLECTION_NEXT ? next : null;
        }
    }
}
