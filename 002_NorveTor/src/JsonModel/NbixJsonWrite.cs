using Alphaleonis.Win32.Filesystem;
using BackItUp.NLogger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Utilities.Common;

namespace NorveTor.JsonModel
{
    public class NbixJsonWrite : IDisposable
    {
        /// <summary>
        /// Readers match these as substrings of a whole line, so a section is recognized when its
        /// JSON contains the tag text anywhere.
        /// </summary>
        private const string tagDataDescriptor = "<Data_Descriptor>";
        private const string tagHeader = "<Header>";
        private const string tagCopyright = "<Copyright_Descriptor>";

        private IJsonFileStore _jsFileStore;

        private JsonHeader _nbixHeader = new JsonHeader();
        private CopyrightDescriptor _nbixCopyRightDescriptor = new CopyrightDescriptor();
        private DataDescriptor _nbixDataDescriptor = new DataDescriptor();
        /// <summary>
        /// The folders to write; Serial replaces the FileSystemInfos of each one while writing.
        /// </summary>
        private IList<FolderInfo> _nbixFolderList = new List<FolderInfo>();

        public NbixJsonWrite(IJsonFileStore jsFileStore)
        {
            _jsFileStore = jsFileStore;
        }

        public JsonHeader NbixHeader
        {
            get
            {
                return _nbixHeader;
            }
            set
            {
                _nbixHeader = value;
            }
        }
        public CopyrightDescriptor NbixCopyRightDescriptor
        {
            get
            {
                return _nbixCopyRightDescriptor;
            }
            set
            {
                _nbixCopyRightDescriptor = value;
            }
        }
        public DataDescriptor NbixDataDescriptor
        {
            get
            {
                return _nbixDataDescriptor;
            }
            set
            {
                _nbixDataDescriptor = value;
            }
        }
        public IList<FolderInfo> NbixFolderList
        {
            get
            {
                return _nbixFolderList;
            }
            set
            {
                _nbixFolderList = value;
            }
        }

        /// <summary>
        /// Overwrites nbixPath by deleting any existing file, then writes UTF-8 without a byte
        /// order mark through a long-path-aware writer. Formatting.None keeps each section on one
        /// line, which the readers depend on, and every section except the last is followed by two
        /// newlines so ReadLine sees an empty line between sections.
        /// </summary>
        public void Serial(string nbixPath)
        {
            string jsonHeaderString = JsonConvert.SerializeObject(_nbixHeader);
            string jsonCopyRightString = JsonConvert.SerializeObject(_nbixCopyRightDescriptor);
            string jsonDataDescriptorString = JsonConvert.SerializeObject(_nbixDataDescriptor, Newtonsoft.Json.Formatting.None,
                new DataDescriptorJsonConverter(typeof(DataDescriptor)));

            if (Alphaleonis.Win32.Filesystem.File.Exists(nbixPath))
            {
                Alphaleonis.Win32.Filesystem.File.Delete(nbixPath);
            }
            using (StreamWriter sw = Alphaleonis.Win32.Filesystem.File.CreateText(PathHelper.GetUnicodePath(nbixPath), new UTF8Encoding(false), PathFormat.LongFullPath))
            {
                sw.Write(jsonHeaderString);
                sw.Write("\n\n");
                foreach (var folder in _nbixFolderList)
                {
                    // With no store, each folder is written with whatever FileSystemInfos it
                    // already holds.
                    if (_jsFileStore != null)
                    {
                        var files = _jsFileStore.GetJsonFiles(folder);
                        folder.FileSystemInfos = files;
                    }
                    var jsonFolderString = JsonConvert.SerializeObject(folder, Newtonsoft.Json.Formatting.None,
                        new FolderInfoJsonConverter(typeof(FolderInfo)));

                    sw.Write(jsonFolderString);
                    sw.Write("\n\n");
                    // Clearing after writing leaves no file entries in the folder list once Serial
                    // returns.
                    folder.FileSystemInfos.Clear();
                }
                sw.Write(jsonCopyRightString);
                sw.Write("\n\n");
                sw.Write(jsonDataDescriptorString);
            }//using
        }

        /// <summary>
        /// Collects every line from the first one containing the data descriptor tag to the end of
        /// the file; since the writer puts that section last, this is its JSON alone. Returns null
        /// when the tag is absent or when reading or parsing fails. It uses no instance state.
        /// </summary>
        public DataDescriptor GetDataDescriptor(string nbixPath)
        {
            DataDescriptor dataDescriptor = null;
            StringBuilder jsonFolder = new StringBuilder();

            try
            {
                using (StreamReader sr = new StreamReader(Alphaleonis.Win32.Filesystem.File.Open(nbixPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    bool isTag = false;
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line.Contains(tagDataDescriptor))
                        {
                            isTag = true;
                        }
                        if (isTag)
                        {
                            jsonFolder.Append(line);
                        }
                    }
                    var jsonDataDescriptorString = jsonFolder.ToString();
                    if (!string.IsNullOrEmpty(jsonDataDescriptorString))
                    {
                        dataDescriptor = JsonConvert.DeserializeObject<DataDescriptor>(jsonDataDescriptorString, new DataDescriptorJsonConverter(typeof(DataDescriptor)));
                    }
                }//using
            }
            catch (Exception e)
            {
                LogHelper.UILogger.Error("GetDataDescriptor", e);
            }

            return dataDescriptor;
        }

        public static Dictionary<string, FolderInfo> GetFolderMap(string nbixPath)
        {
            Dictionary<string, FolderInfo> folderMap = new Dictionary<string, FolderInfo>();
            StringBuilder jsonFolder = new StringBuilder();

            try
            {
                using (StreamReader sr = new StreamReader(Alphaleonis.Win32.Filesystem.File.Open(nbixPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line.Contains(tagHeader))
                        {
                            continue;
                        }
                        else if (line.Contains(tagCopyright) || line.Contains(tagDataDescriptor))
                        {
                            break;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(line))
                            {
                                // A folder is parsed only when a blank line follows it; any text
                                // still buffered when the loop ends is dropped.
                                if (jsonFolder.Length > 0)
                                {
                                    var jsonFolderString = jsonFolder.ToString();
                                    if (!string.IsNullOrEmpty(jsonFolderString))
                                    {
                                        var folderInfo = JsonConvert.DeserializeObject<FolderInfo>(jsonFolderString, new FolderInfoJsonConverter(typeof(FolderInfo)));
                                        // Names that differ only in case collide: Add then throws,
                                        // the catch logs it, and the map built so far is returned.
                                        folderMap.Add(folderInfo.Name.ToLower(), folderInfo);
                                    }
                                    jsonFolder.Clear();
                                }
                                continue;
                            }
                            else
                            {
                                jsonFolder.Append(line);
                            }
                        }
                    }
                }//using
            }
            catch (Exception e)
            {
                LogHelper.UILogger.Error("GetFolderMap", e);
            }

            return folderMap;
        }

        /// <summary>
        /// Uses the same parse as GetFolderMap, but passes each folder's files to
        /// jsFileStore.AddHistoryFiles instead of building a map. Returns true only if the whole
        /// read completed. FlushCache runs after the try, so files added before a failure are still
        /// flushed, and a null jsFileStore throws there.
        /// </summary>
        public static bool GetFolderMapEx(string nbixPath, IJsonFileStore jsFileStore)
        {
            bool bSuccess = false;
            StringBuilder jsonFolder = new StringBuilder();

            try
            {
                using (StreamReader sr = new StreamReader(Alphaleonis.Win32.Filesystem.File.Open(nbixPath, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();
                        if (line.Contains(tagHeader))
                        {
                            continue;
                        }
                        else if (line.Contains(tagCopyright) || line.Contains(tagDataDescriptor))
                        {
                            break;
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(line))
                            {
                                if (jsonFolder.Length > 0)
                                {
                                    var jsonFolderString = jsonFolder.ToString();
                                    if (!string.IsNullOrEmpty(jsonFolderString))
                                    {
                                        var folderInfo = JsonConvert.DeserializeObject<FolderInfo>(jsonFolderString, new FolderInfoJsonConverter(typeof(FolderInfo)));
                                        jsFileStore.AddHistoryFiles(folderInfo.Name, folderInfo.FileSystemInfos);
                                    }
                                    jsonFolder.Clear();
                                }
                                continue;
                            }
                            else
                            {
                                jsonFolder.Append(line);
                            }
                        }
                    }
                }//using
                bSuccess = true;
            }
            catch (Exception e)
            {
                LogHelper.UILogger.Error("GetFolderMap", e);
            }

            jsFileStore.FlushCache();

            return bSuccess;
        }

        /// <summary>
        /// Only clears the folder list; the file store is not disposed.
        /// </summary>
        public void Dispose()
        {
            _nbixFolderList.Clear();
        }
    }
}
