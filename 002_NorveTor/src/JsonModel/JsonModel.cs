using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NorveTor.JsonModel
{
    public class HeaderInfo
    {
        public string Product;
        public int Major;

        /// <summary>
        /// Left out of the JSON entirely when null, instead of being written as null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SrcRoot;

        public string Guid;        //Short ID - string
        public string JobGuid;     //Short ID - string
        public string BackupGuid;  //Short ID - string

        /// <summary>
        /// Defaults to empty so it serializes as "" rather than null.
        /// </summary>
        public string Minor = string.Empty;
    }

    /// <summary>
    /// Wraps HeaderInfo under the "&lt;Header&gt;" key.
    /// </summary>
    public class JsonHeader
    {
        private HeaderInfo _header = new HeaderInfo();

        [JsonProperty("<Header>")]
        public HeaderInfo Header { get { return _header; } set { _header = value; } }

        /// <summary>
        /// Never null: a missing header or source root reads as an empty string.
        /// </summary>
        [JsonIgnore]
        public string RootPath
        {
            get
            {
                if (Header == null)
                {
                    return string.Empty;
                }

                if (Header.SrcRoot == null)
                {
                    return string.Empty;
                }

                return Header.SrcRoot;
            }
        }
    }

    public class FolderInfo
    {
        [JsonIgnore]
        public long Id { get; set; }

        public string Name { get; set; }

        private IList<JsonFileInfo> _fileSystemInfos;       
        /// <summary>
        /// Created on first read, so callers can Add without a null check. Setting it to null just
        /// makes the next read create a fresh empty list.
        /// </summary>
        public IList<JsonFileInfo> FileSystemInfos
        {
            get
            {
                if (_fileSystemInfos == null)
                {
                    _fileSystemInfos = new List<JsonFileInfo>();
                }

                return _fileSystemInfos;
            }
            set { _fileSystemInfos = value; }
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// OptIn means only the four JsonProperty members are serialized.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Data
    {
        [JsonProperty("UID")]
        public string UID { get; set; }
        [JsonProperty("Pos")]
        public long Pos { get; set; }
        [JsonProperty("Size")]
        public long Size { get; set; }
        [JsonProperty("Flag")]
        public int Flag { get; set; }
    }

    public class JsonFileInfo
    {
        /// <summary>
        /// Id, FullPath and Name are not serialized; the name appears only as the wrapper key
        /// written by FolderInfoJsonConverter.
        /// </summary>
        [JsonIgnore]
        public long Id;
        [JsonIgnore]
        public string FullPath;
        [JsonIgnore]
        public string Name;
        private string _targetID;
        public long Size;
        public int Attr;
        [JsonProperty("Create")]
        public string CreateStr { get; set; }
        [JsonProperty("LastA")]
        public string LastAStr { get; set; }
        [JsonProperty("LastW")]
        public string LastWStr { get; set; }
        [JsonProperty("LastAUTC")]
        public string LastAUTCStr { get; set; }
        [JsonProperty("LastWUTC")]
        public string LastWUTCStr { get; set; }
        [JsonProperty("TargetID")]
        public string TargetID
        {
            get { return _targetID; }
            set { _targetID = value; }
        }

        [JsonProperty("CRC")]
        public uint CRC { get; set; }

        private IList<Data> _data = new List<Data>();
        [JsonProperty("Data")]
        public IList<Data> Data { get { return _data; } set { _data = value; } }

        [JsonIgnore]
        public bool IsFolder
        {
            get { return CheckIsFolder(Attr); }
        }

        /// <summary>
        /// Tests only the Directory bit, so any combination containing it counts as a folder, for
        /// example Directory|Hidden.
        /// </summary>
        public static bool CheckIsFolder(int Attr)
        {
            return (((int)System.IO.FileAttributes.Directory & Attr) == (int)System.IO.FileAttributes.Directory) ? true : false;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// In .NET custom formats, the / and : in this pattern are output as the current culture's
        /// date and time separators.
        /// </summary>
        public static string FormatDateTime(DateTime dt)
        {
            return dt.ToString("yyyy/MM/dd HH:mm:ss");
        }

        /// <summary>
        /// DateTime.MinValue formatted the same way. The stores use it for timestamps that are
        /// unknown or do not apply, such as folder times and access times.
        /// </summary>
        public static string MINI_TIME_STRING = FormatDateTime(DateTime.MinValue);
    }    

    public class CopyrightDescriptor
    {
        [JsonProperty("<Copyright_Descriptor>")]
        public string Copyright;
    }

     
    public class DataDescriptor
    {
        private IList<DataDescriptorInfo> dataArray = new List<DataDescriptorInfo>();
        public IList<DataDescriptorInfo> DataArray { get { return dataArray; } set { dataArray = value; } }        
    }

    public class DataDescriptorInfo
    {
        public string Name { get; set; }
    }
}
