// Stand-in for the optical-disc backup and restore modules (a device): one simulated drive whose
// disc is the folder "OpticalDisc" under the data root; the drive is named by the root of that
// folder ('/' here). There is a disc in the drive while the folder exists. A burn copies the files
// onto the disc under their paths without the volume separator ("C\Data\a.txt", "/home/a.txt" ->
// "home/a.txt") and writes a catalogue "<backup id>.nbi" listing them, in the outer form of the old
// engine's catalogues, which the old engine's loader (NBEngine.cs) reads back as the disc's restore
// point; compression and password are not applied. A restore reads catalogued entries back;
// catalogues of other formats are unreadable.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using NBEngineLib;
using Utilities.Common;

namespace NorveTor.Native
{
    public class ODDBackupNativeManager
    {
        public static readonly ODDBackupNativeManager Singleton = new ODDBackupNativeManager();
        public bool Initialize() { return true; }
        public void Dispose() { }
    }

    public static class ODDBackupMethods
    {
        private static volatile bool isCancelled;

        internal static string DiscFolder
        {
            get { return Path.Combine(FolderDefine.DataRoot, "OpticalDisc"); }
        }

        internal static string DiscPath(string entry)
        {
            return Path.Combine(DiscFolder, HDDArchive.MapPath(entry));
        }

        /// <summary>Starts the burn on its own thread; its end comes through BackupFinishedCallback, once.</summary>
        public static bool BackupFiles(BackupFile[] files, int count, ref BackupOptions options, string[] sourceFolders, int sourceCount)
        {
            BackupOptions burnOptions = options;
            isCancelled = false;
            string[] sources = sourceFolders.Take(sourceCount).ToArray();
            new Thread(() => Burn(files.Take(count).ToArray(), burnOptions, sources)) { IsBackground = true }.Start();
            return true;
        }

        public static void CancelBackup()
        {
            isCancelled = true;
        }

        private static void Burn(BackupFile[] files, BackupOptions options, string[] sources)
        {
            NB_ERROR_CODE code = NB_ERROR_CODE.EC_SUCCESS;
            EllemexBurnResult burnResult = EllemexBurnResult.NBR_BURN_OK;
            try
            {
                if (options.TargetDrive != Path.GetPathRoot(DiscFolder)[0])
                {
                    code = NB_ERROR_CODE.EC_FAILED;
                    burnResult = EllemexBurnResult.NBR_BURN_INVALID_DRIVE;
                }
                while (burnResult == EllemexBurnResult.NBR_BURN_OK && !Directory.Exists(DiscFolder))
                {
                    var messages = new ShowDialogMessages { Message1 = "Insert a writable disc into drive " + options.TargetDrive };
                    ShowDialogResult answer = options.ShowDialogCallback(1, ShowDialogStatus.SDS_WaitCDStart, messages);
                    if (answer != ShowDialogResult.SDR_Ok && answer != ShowDialogResult.SDR_Retry)
                    {
                        code = NB_ERROR_CODE.EC_ABORT_BY_USER;
                        burnResult = EllemexBurnResult.NBR_BURN_USER_ABORT;
                    }
                }
                if (burnResult == EllemexBurnResult.NBR_BURN_OK)
                {
                    code = WriteDisc(files, options, sources);
                    if (code == NB_ERROR_CODE.EC_ABORT_BY_USER)
                    {
                        burnResult = EllemexBurnResult.NBR_BURN_USER_ABORT;
                    }
                }
            }
            catch (Exception)
            {
                code = NB_ERROR_CODE.EC_FAILED;
                burnResult = EllemexBurnResult.NBR_BURN_FAILED;
            }
            options.BackupFinishedCallback((int)code, burnResult);
        }

        private static NB_ERROR_CODE WriteDisc(BackupFile[] files, BackupOptions options, string[] sources)
        {
            options.BackupStepCallback(ODDBackupStep.Burning);
            long total = Math.Max(1, files.Sum(f => f.Size));
            long written = 0;
            var catalogue = new DiscCatalogue
            {
                JobId = options.JobId, Name = options.BackupName, Date = DateTime.Now,
                Target = Path.GetPathRoot(DiscFolder), Sources = sources.ToList()
            };
            bool isAnyFailed = false;
            foreach (BackupFile file in files)
            {
                if (isCancelled)
                {
                    return NB_ERROR_CODE.EC_ABORT_BY_USER;
                }
                string discPath = DiscPath(file.FilePath);
                try
                {
                    if (file.IsDirectory != 0)
                    {
                        Directory.CreateDirectory(discPath);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(discPath));
                        File.Copy(file.FilePath, discPath, true);
                        File.SetLastWriteTimeUtc(discPath, FileTimeUtc(file.ModificationTime));
                    }
                    catalogue.Entries.Add(new DiscCatalogue.Entry { Path = file.FilePath, IsFolder = file.IsDirectory != 0, CreatedUtc = FileTimeUtc(file.CreationTime) });
                    options.ProgressCallback(BkProgressAvailableInfo.BkPAI_File, 1, file.Size, file.FilePath, (int)NB_ERROR_CODE.EC_SUCCESS);
                }
                catch (Exception ex)
                {
                    isAnyFailed = true;
                    NB_ERROR_CODE fileCode = ex is FileNotFoundException || ex is DirectoryNotFoundException ? NB_ERROR_CODE.EC_SOURCE_NOT_AVAILABLE
                        : ex is UnauthorizedAccessException ? NB_ERROR_CODE.EC_ACCESS_DENIED : NB_ERROR_CODE.EC_IO_ISSUE;
                    options.ProgressCallback(BkProgressAvailableInfo.BkPAI_File, 0, 0, file.FilePath, (int)fileCode);
                }
                written += file.Size;
                int percent = (int)(written * 100 / total);
                options.BurningProgressCallback("Burning", percent);
                options.ProgressCallback(BkProgressAvailableInfo.BkPAI_Progress, percent, 0, null, (int)NB_ERROR_CODE.EC_SUCCESS);
            }
            catalogue.Save(Path.Combine(DiscFolder, options.BackupId + ".nbi"));
            return isAnyFailed ? NB_ERROR_CODE.EC_SUCCESS_WITH_WARNING : NB_ERROR_CODE.EC_SUCCESS;
        }

        private static DateTime FileTimeUtc(System.Runtime.InteropServices.ComTypes.FILETIME time)
        {
            return DateTime.FromFileTimeUtc(((long)time.dwHighDateTime << 32) | (uint)time.dwLowDateTime);
        }
    }

    public class ODDRestoreNativeManager
    {
        public static readonly ODDRestoreNativeManager Singleton = new ODDRestoreNativeManager();
        public bool Initialize() { return true; }
    }

    public static class ODDRestoreMethods
    {
        private static volatile bool isCancelled;

        /// <summary>
        /// Restores the entries (paths without the volume separator) from the disc into the target
        /// folder, or to their original places when it is empty; ends through RestoreEndCallback, once.
        /// </summary>
        public static bool RestoreFiles(RestoreFileEntry[] files, int count, ref RestoreOptions options)
        {
            isCancelled = false;
            NB_ERROR_CODE code;
            try
            {
                code = Restore(files.Take(count).ToArray(), options);
            }
            catch (Exception)
            {
                code = NB_ERROR_CODE.EC_IO_ISSUE;
            }
            options.RestoreEndCallback((int)code);
            return true;
        }

        public static void CancelRestoreFiles()
        {
            isCancelled = true;
        }

        private static NB_ERROR_CODE Restore(RestoreFileEntry[] files, RestoreOptions options)
        {
            if (!File.Exists(options.RetoreDataPath))
            {
                return NB_ERROR_CODE.EC_INVALID_FILE_PATH;
            }
            DiscCatalogue catalogue = DiscCatalogue.Load(options.RetoreDataPath);
            if (catalogue == null)
            {
                return NB_ERROR_CODE.EC_INVALID_BACKUP_FILE;
            }
            if (files.Length == 0)
            {
                return NB_ERROR_CODE.EC_SUCCESS_BUT_DO_NOTHING;
            }
            ConflictProcess conflictProcess = options.ConflictProcess;
            for (int i = 0; i < files.Length; i++)
            {
                options.RestoreProgressCallback(ProgressAvailableInfo.PAI_Progress, i * 100 / files.Length, 0, null, (int)NB_ERROR_CODE.EC_SUCCESS);
                if (isCancelled)
                {
                    options.StopRestoreCallback();
                    return NB_ERROR_CODE.EC_ABORT_BY_USER;
                }
                string entry = files[i].FilePath;
                string discPath = ODDBackupMethods.DiscPath(entry);
                string relative = entry.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string target = Path.Combine(string.IsNullOrEmpty(options.TargetPath) ? Path.DirectorySeparatorChar.ToString() : options.TargetPath, relative);
                if (!catalogue.Entries.Any(e => e.Path.Replace(":", "") == entry) || !File.Exists(discPath))
                {
                    options.RestoreProgressCallback(ProgressAvailableInfo.PAI_File, 0, 0, entry, (int)NB_ERROR_CODE.EC_SOURCE_NOT_AVAILABLE);
                    continue;
                }
                if (File.Exists(target))
                {
                    var discFile = new FileInfo(discPath);
                    var oldFile = new FileInfo(target);
                    if (conflictProcess == ConflictProcess.CP_AskMe)
                    {
                        var conflict = new FileConflict
                        {
                            Name = oldFile.Name, Folder = oldFile.DirectoryName,
                            NewFileSize = discFile.Length, NewFileModificationTime = Utility.DateTimeToFiletime(discFile.LastWriteTimeUtc),
                            OldFileSize = oldFile.Length, OldFileModificationTime = Utility.DateTimeToFiletime(oldFile.LastWriteTimeUtc)
                        };
                        switch (options.FileConflictCallback(conflict))
                        {
                            case FileConflictAction.FCA_ReplaceAll:
                                conflictProcess = ConflictProcess.CP_AlwaysReplace;
                                break;
                            case FileConflictAction.FCA_Cancel:
                                options.StopRestoreCallback();
                                return NB_ERROR_CODE.EC_ABORT_BY_USER;
                            case FileConflictAction.FCA_NotReplace:
                                continue;
                        }
                    }
                    else if (conflictProcess == ConflictProcess.CP_DoNotReplace
                        || (conflictProcess == ConflictProcess.CP_ReplaceOld && discFile.LastWriteTimeUtc <= oldFile.LastWriteTimeUtc))
                    {
                        continue;
                    }
                    else if (conflictProcess == ConflictProcess.CP_RenameKeepBoth)
                    {
                        string name = Path.Combine(oldFile.DirectoryName, Path.GetFileNameWithoutExtension(target));
                        for (int n = 1; File.Exists(target); n++)
                        {
                            target = name + "(" + n + ")" + oldFile.Extension;
                        }
                    }
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(discPath, target, true);
                    File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(discPath));
                    options.RestoreProgressCallback(ProgressAvailableInfo.PAI_File, 1, new FileInfo(target).Length, entry, (int)NB_ERROR_CODE.EC_SUCCESS);
                }
                catch (Exception ex)
                {
                    NB_ERROR_CODE fileCode = ex is UnauthorizedAccessException ? NB_ERROR_CODE.EC_ACCESS_DENIED : NB_ERROR_CODE.EC_IO_ISSUE;
                    options.RestoreProgressCallback(ProgressAvailableInfo.PAI_File, 0, 0, entry, (int)fileCode);
                }
            }
            options.RestoreProgressCallback(ProgressAvailableInfo.PAI_Progress, 100, 0, null, (int)NB_ERROR_CODE.EC_SUCCESS);
            return NB_ERROR_CODE.EC_SUCCESS;
        }
    }

    /// <summary>
    /// The disc's catalogue "&lt;backup id&gt;.nbi": an XML declaration, then &lt;BackupCatalog&gt; on the
    /// second line (the outer form RestorePointManager.IsOldJobFormat recognises), holding the
    /// backup, its sources and each catalogued entry under its source path.
    /// </summary>
    internal class DiscCatalogue
    {
        internal string JobId;
        internal string Name;
        internal DateTime Date;
        internal string Target;
        internal List<string> Sources = new List<string>();
        internal List<Entry> Entries = new List<Entry>();

        internal class Entry
        {
            internal string Path;
            internal bool IsFolder;
            internal DateTime CreatedUtc;
        }

        internal void Save(string path)
        {
            new XDocument(new XElement("BackupCatalog",
                new XElement("Backup", new XAttribute("JobId", JobId ?? string.Empty),
                    new XAttribute("Name", Name ?? string.Empty), new XAttribute("Date", Date), new XAttribute("Target", Target)),
                Sources.Select(source => new XElement("Source", new XAttribute("Path", source))),
                Entries.Select(e => new XElement("Entry", new XAttribute("Path", e.Path), new XAttribute("Folder", e.IsFolder), new XAttribute("Created", e.CreatedUtc)))))
                .Save(path);
        }

        /// <summary>The catalogue a burn wrote; null for any other file.</summary>
        internal static DiscCatalogue Load(string path)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;
                XElement backup = root.Name == "BackupCatalog" ? root.Element("Backup") : null;
                if (backup == null)
                {
                    return null;
                }
                return new DiscCatalogue
                {
                    JobId = (string)backup.Attribute("JobId"), Name = (string)backup.Attribute("Name"),
                    Date = (DateTime)backup.Attribute("Date"), Target = (string)backup.Attribute("Target"),
                    Sources = root.Elements("Source").Select(e => (string)e.Attribute("Path")).ToList(),
                    Entries = root.Elements("Entry").Select(e => new Entry
                    {
                        Path = (string)e.Attribute("Path"), IsFolder = (bool)e.Attribute("Folder"), CreatedUtc = (DateTime)e.Attribute("Created")
                    }).ToList()
                };
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
