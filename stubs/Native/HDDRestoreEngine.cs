// Stand-in for the native HDD restore engine (HDDRestore_* of the engine DLL). On its own thread
// it reads the .nbix through the engine's own readers (NbixJsonWrite.GetFolderMap and
// GetDataDescriptor) and the data the backup stand-in wrote (HDDBackupEngine.cs: a plain folder or
// an .nba archive, decrypted and inflated as stored), restores the selected files with their
// times to their original places or under the restore folder, settles a conflict as the caller
// decided or asks through the Conflict callback, and raises Start, ItemStart, ItemEnd and End.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NBEngineLib;
using NorveTor.JsonModel;

namespace NorveTor.Native
{
    public static class HDDRestoreNativeMethods
    {
        public static IntPtr HDDRestore_Create(IntPtr pUserData, IntPtr pfnCallback)
        {
            var callback = Marshal.GetDelegateForFunctionPointer<HDDRESTORECALLBACKFUNC>(pfnCallback);
            return EngineHandles<HDDRestoreEngine>.Add(new HDDRestoreEngine(pUserData, callback));
        }

        /// <summary>Takes a copy of the settings and the selected paths and starts the restore.</summary>
        public static int HDDRestore_Init(IntPtr handle, ref HDDRestoreInitInfo info)
        {
            HDDRestoreEngine engine = EngineHandles<HDDRestoreEngine>.Get(handle);
            if (engine == null || !File.Exists(info.szNbixFilePath))
            {
                return -1;
            }
            var selectedPaths = new List<string>();
            for (int i = 0; i < info.selectedPaths.lCount; i++)
            {
                selectedPaths.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(info.selectedPaths.pathList, i * IntPtr.Size)));
            }
            engine.Start(info, selectedPaths);
            return 0;
        }

        public static int HDDRestore_Cancel(IntPtr handle)
        {
            HDDRestoreEngine engine = EngineHandles<HDDRestoreEngine>.Get(handle);
            if (engine == null)
            {
                return -1;
            }
            engine.IsCancelled = true;
            return 0;
        }

        public static int HDDRestore_Destory(IntPtr handle)
        {
            HDDRestoreEngine engine = EngineHandles<HDDRestoreEngine>.Remove(handle);
            if (engine == null)
            {
                return -1;
            }
            engine.IsCancelled = true;
            engine.Join();
            return 0;
        }
    }

    internal class HDDRestoreEngine
    {
        private const string TimeFormat = "yyyy/MM/dd HH:mm:ss";
        public volatile bool IsCancelled;
        private readonly IntPtr _userData;
        private readonly HDDRESTORECALLBACKFUNC _callback;
        private HDDRestoreInitInfo _info;
        private List<string> _selectedPaths;
        private bool _isReplaceAll;
        private Thread _worker;

        /// <summary>A backup run's data: its folder, or its open archive and key.</summary>
        private class Container
        {
            public string Folder;
            public FileStream Archive;
            public byte[] Key;
        }

        public HDDRestoreEngine(IntPtr userData, HDDRESTORECALLBACKFUNC callback)
        {
            _userData = userData;
            _callback = callback;
        }

        public void Start(HDDRestoreInitInfo info, List<string> selectedPaths)
        {
            _info = info;
            _selectedPaths = selectedPaths.Select(p => p.TrimEnd('\\', '/')).ToList();
            _worker = new Thread(Work) { IsBackground = true, Name = "HDD restore engine" };
            _worker.Start();
        }

        public void Join()
        {
            if (_worker != null && _worker != Thread.CurrentThread)
            {
                _worker.Join();
            }
        }

        private void Raise(HDDRestoreCallbackEvent ev, HDDRestoreCallbackParam param)
        {
            _callback(_userData, ev, IntPtr.Zero, ref param);
        }

        private void Work()
        {
            var error = NB_ERROR_CODE.EC_SUCCESS;
            var containers = new Dictionary<string, Container>();
            try
            {
                List<KeyValuePair<string, JsonFileInfo>> files = SelectFiles();
                error = OpenContainers(files, containers);
                if (error == NB_ERROR_CODE.EC_SUCCESS)
                {
                    Raise(HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_Start, new HDDRestoreCallbackParam { llTotalFileCount = files.Count, llTotalSize = files.Sum(f => f.Value.Size) });
                    foreach (var file in files)
                    {
                        if (IsCancelled)
                        {
                            break;
                        }
                        RestoreOne(file.Key, file.Value, containers);
                    }
                    if (IsCancelled)
                    {
                        error = NB_ERROR_CODE.EC_ABORT_BY_USER;
                    }
                }
            }
            catch (Exception ex)
            {
                error = HDDArchive.ToError(ex);
            }
            finally
            {
                foreach (Container container in containers.Values.Where(c => c != null && c.Archive != null))
                {
                    container.Archive.Dispose();
                }
            }
            Raise(HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_End, new HDDRestoreCallbackParam { isSuccessFul = error == NB_ERROR_CODE.EC_SUCCESS, nErrorCode = (int)error });
        }

        /// <summary>The files of the catalogue (full path, entry) equal to or under a selected path.</summary>
        private List<KeyValuePair<string, JsonFileInfo>> SelectFiles()
        {
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var files = new List<KeyValuePair<string, JsonFileInfo>>();
            foreach (FolderInfo folder in NbixJsonWrite.GetFolderMap(_info.szNbixFilePath).Values)
            {
                // Roots are stored trimmed, as "C:".
                string folderPath = folder.Name.EndsWith(":") ? folder.Name + Path.DirectorySeparatorChar : folder.Name;
                foreach (JsonFileInfo entry in folder.FileSystemInfos.Where(f => !f.IsFolder))
                {
                    string fullPath = Path.Combine(folderPath, entry.Name);
                    if (_selectedPaths.Any(p => string.Equals(fullPath, p, comparison) || fullPath.StartsWith(p + Path.DirectorySeparatorChar, comparison)))
                    {
                        files.Add(new KeyValuePair<string, JsonFileInfo>(fullPath, entry));
                    }
                }
            }
            return files;
        }

        /// <summary>Opens the backup runs the files' data lie in; a wrong password stops the restore.</summary>
        private NB_ERROR_CODE OpenContainers(List<KeyValuePair<string, JsonFileInfo>> files, Dictionary<string, Container> containers)
        {
            DataDescriptor descriptor = new NbixJsonWrite(null).GetDataDescriptor(_info.szNbixFilePath);
            if (descriptor == null)
            {
                return NB_ERROR_CODE.EC_INVALID_BACKUP_FILE;
            }
            foreach (string uid in files.SelectMany(f => f.Value.Data).Select(d => d.UID).Distinct())
            {
                int index = int.Parse(uid);
                string path = index < descriptor.DataArray.Count ? Path.Combine(_info.szBackupFolder, descriptor.DataArray[index].Name) : string.Empty;
                Container container = null;
                if (Directory.Exists(path))
                {
                    container = new Container { Folder = path };
                }
                else if (File.Exists(path))
                {
                    container = new Container { Archive = File.OpenRead(path) };
                }
                containers[uid] = container;
                if (container != null && container.Archive != null && !HDDArchive.ReadHeader(container.Archive, _info.szPassword, out container.Key))
                {
                    return NB_ERROR_CODE.EC_INVALID_PASSWORD;
                }
            }
            return NB_ERROR_CODE.EC_SUCCESS;
        }

        private void RestoreOne(string fullPath, JsonFileInfo entry, Dictionary<string, Container> containers)
        {
            var param = new HDDRestoreCallbackParam { szItemFilePath = fullPath, llTotalSize = entry.Size };
            Raise(HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_ItemStart, param);
            string target = _info.shouldRestoreToOriginalPath ? fullPath : Path.Combine(_info.szRestoreFolder, HDDArchive.MapPath(fullPath));
            DateTime lastWriteUtc = DateTime.ParseExact(entry.LastWUTCStr, TimeFormat, CultureInfo.CurrentCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            string temp = target + ".restoring";
            try
            {
                if (File.Exists(target))
                {
                    target = SettleConflict(target, entry, lastWriteUtc);
                }
                if (target != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    uint crc = 0;
                    using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                    {
                        foreach (Data data in entry.Data)
                        {
                            Container container = containers[data.UID];
                            if (container == null)
                            {
                                throw new FileNotFoundException("backup data missing", fullPath);
                            }
                            Stream source = container.Archive ?? File.OpenRead(Path.Combine(container.Folder, HDDArchive.MapPath(fullPath)));
                            try
                            {
                                crc = HDDArchive.CopyWithCrc(HDDArchive.OpenBlob(source, data.Pos, data.Size, container.Key, data.Flag == 1), output, crc);
                            }
                            finally
                            {
                                if (container.Archive == null)
                                {
                                    source.Dispose();
                                }
                            }
                        }
                    }
                    if (entry.Size > 0 && entry.Data.Count == 0)
                    {
                        throw new FileNotFoundException("backup data missing", fullPath);
                    }
                    if (crc != entry.CRC)
                    {
                        throw new InvalidDataException("CRC mismatch: " + fullPath);
                    }
                    File.SetLastWriteTimeUtc(temp, lastWriteUtc);
                    File.SetCreationTime(temp, DateTime.ParseExact(entry.CreateStr, TimeFormat, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal));
                    File.Delete(target);
                    File.Move(temp, target);
                }
                param.isSuccessFul = true;
            }
            catch (Exception ex)
            {
                param.nErrorCode = (int)HDDArchive.ToError(ex);
            }
            finally
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            param.llTransferredSize = entry.Size;
            Raise(HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_ItemEnd, param);
        }

        /// <summary>The path to restore an existing file to, or null to keep the existing file.</summary>
        private string SettleConflict(string target, JsonFileInfo entry, DateTime lastWriteUtc)
        {
            switch (_info.conflictDecision)
            {
                case HDDRestoreConflictDecision.HDDRestoreConflictDecision_Replace:
                    return target;
                case HDDRestoreConflictDecision.HDDRestoreConflictDecision_ReplaceOld:
                    return File.GetLastWriteTimeUtc(target) < lastWriteUtc ? target : null;
                case HDDRestoreConflictDecision.HDDRestoreConflictDecision_Rename:
                    string renamed = target;
                    for (int n = 2; File.Exists(renamed); n++)
                    {
                        renamed = Path.Combine(Path.GetDirectoryName(target), string.Format("{0}({1}){2}", Path.GetFileNameWithoutExtension(target), n, Path.GetExtension(target)));
                    }
                    return renamed;
                case HDDRestoreConflictDecision.HDDRestoreConflictDecision_AskUser:
                    return _isReplaceAll ? target : AskUser(target, entry, lastWriteUtc);
                default:
                    return null;
            }
        }

        private string AskUser(string target, JsonFileInfo entry, DateTime lastWriteUtc)
        {
            var existing = new FileInfo(target);
            var conflict = new HDDRestoreConflictParam
            {
                theFilePath = target,
                oldFileTime = Utilities.Common.Utility.DateTimeToFiletime(existing.LastWriteTimeUtc),
                newFileTime = Utilities.Common.Utility.DateTimeToFiletime(lastWriteUtc),
                oldFileSize = existing.Length,
                newFileSize = entry.Size,
                userOption = HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_Nothing
            };
            IntPtr pConflict = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(HDDRestoreConflictParam)));
            try
            {
                Marshal.StructureToPtr(conflict, pConflict, false);
                var none = new HDDRestoreCallbackParam();
                _callback(_userData, HDDRestoreCallbackEvent.HDDRestoreCallbackEvent_Conflict, pConflict, ref none);
                conflict = (HDDRestoreConflictParam)Marshal.PtrToStructure(pConflict, typeof(HDDRestoreConflictParam));
            }
            finally
            {
                Marshal.FreeHGlobal(pConflict);
            }
            switch (conflict.userOption)
            {
                case HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_ReplaceAll:
                    _isReplaceAll = true;
                    return target;
                case HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_Yes:
                    return target;
                case HDDRestoreConflictUserOption.HDDRestoreConflictUserOption_Cancel:
                    IsCancelled = true;
                    return null;
                default:
                    return null;
            }
        }
    }
}
