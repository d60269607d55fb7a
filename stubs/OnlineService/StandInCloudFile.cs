// Stand-in for the vendor cloud client SDK's file and folder objects (BackItUp.OnlineService):
// ICloudFile / ICloudFolder over the local stand-in storage (StandInCloud). A cloud id is the
// item's path below the storage root ("/", "/a", "/a/b.txt"). Every request answers on another
// thread; an upload is written to a temporary file and then moved into place.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BackItUp.Network.Common;
using IOFile = System.IO.File;

namespace BackItUp.OnlineService
{
    internal class StandInFile : ICloudFile
    {
        private const int BufferSize = 64 * 1024;
        protected readonly StandInCloudService service;

        internal StandInFile(StandInCloudService service, string cloudId, string name, long size,
            DateTime modificationTime, DateTime creationTime)
        {
            this.service = service;
            CloudId = cloudId;
            Name = name;
            Size = size;
            ModificationTime = modificationTime;
            CreationTime = creationTime;
        }

        /// <summary>The item as stored now: a folder for a directory, else a file.</summary>
        internal static StandInFile FromDisk(StandInCloudService service, string cloudId, FileSystemInfo info)
        {
            if (info is DirectoryInfo)
            {
                return new StandInFolder(service, cloudId, info.Name, info.LastWriteTime, info.CreationTime);
            }
            return new StandInFile(service, cloudId, info.Name, ((FileInfo)info).Length, info.LastWriteTime, info.CreationTime);
        }

        /// <summary>The item stored at path, or null when there is none.</summary>
        internal static StandInFile FromDisk(StandInCloudService service, string cloudId, string path)
        {
            if (Directory.Exists(path))
            {
                return FromDisk(service, cloudId, new DirectoryInfo(path));
            }
            return IOFile.Exists(path) ? FromDisk(service, cloudId, new FileInfo(path)) : null;
        }

        public string CloudId { get; private set; }
        public string Name { get; private set; }
        public long Size { get; private set; }
        public virtual bool IsDir { get { return false; } }
        public DateTime ModificationTime { get; private set; }
        public DateTime CreationTime { get; private set; }
        public Stream File { get; set; }

        public event EventHandler<CloudServiceProgressEventArgs> FileUploadingProgress;
        public event EventHandler<CloudServiceProgressEventArgs> FileDownloadingProgress;
        public event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> FileUploaded;
        public event EventHandler<CloudServiceEventArgs> FileDownloaded;

        public object UploadFileAsync(IUploadParameter parameter)
        {
            var cancel = new CancellationTokenSource();
            StandInCloudService.RunAsync(() => Upload(parameter as UploadParameter, cancel.Token),
                ex => new CloudServiceWithDataEventArgs<ICloudFile>(null, false, false, ex),
                e => FileUploaded?.Invoke(this, e));
            return cancel;
        }

        public void CancelUploadFile(object token)
        {
            (token as CancellationTokenSource)?.Cancel();
        }

        public object DownloadFileAsync(string localPath)
        {
            var cancel = new CancellationTokenSource();
            StandInCloudService.RunAsync(() => Download(localPath, cancel.Token),
                ex => new CloudServiceEventArgs(false, false, ex),
                e => FileDownloaded?.Invoke(this, e));
            return cancel;
        }

        public void CancelDownloadFile(object token)
        {
            (token as CancellationTokenSource)?.Cancel();
        }

        public void Close()
        {
            File?.Close();
        }

        public void Dispose()
        {
            Close();
        }

        private CloudServiceWithDataEventArgs<ICloudFile> Upload(UploadParameter upload, CancellationToken cancel)
        {
            if (upload == null || upload.Stream == null || IsDir)
            {
                throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.BadRequest, "Nothing to upload.");
            }
            string email = service.RequireAccount(OnlineServiceErrors.TransferError);
            string target = service.LocalPath(email, CloudId);
            if (!Directory.Exists(Path.GetDirectoryName(target)))
            {
                throw StandInCloud.Error(OnlineServiceErrors.FileNotFound, ServerErrors.NotFound, "The folder no longer exists.");
            }
            if (Directory.Exists(target))
            {
                throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.Conflict, "A folder of this name exists.");
            }
            // The file being replaced does not count against the quota.
            long used = StandInCloud.UsedSpace(email, service.Provider) - (IOFile.Exists(target) ? new FileInfo(target).Length : 0);
            long quota = StandInCloud.Quota(email);
            string temp = Path.Combine(StandInCloud.UploadFolder(email), Guid.NewGuid().ToString("N"));
            try
            {
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    var buffer = new byte[BufferSize];
                    long done = 0;
                    while (true)
                    {
                        if (cancel.IsCancellationRequested)
                        {
                            return new CloudServiceWithDataEventArgs<ICloudFile>(null, false, true);
                        }
                        int read;
                        try
                        {
                            read = upload.Stream.Read(buffer, 0, buffer.Length);
                        }
                        catch (IOException ex)
                        {
                            throw new CloudServiceException(ex, ex.Message, "Can't read the file to upload.");
                        }
                        if (read == 0)
                        {
                            break;
                        }
                        done += read;
                        if (used + done > quota)
                        {
                            throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.InsufficientSubscription,
                                "The cloud storage of the account is full.");
                        }
                        output.Write(buffer, 0, read);
                        FileUploadingProgress?.Invoke(this, new CloudServiceProgressEventArgs(done, Math.Max(upload.Size, done), read));
                    }
                }
                if (IOFile.Exists(target))
                {
                    IOFile.Delete(target);
                }
                IOFile.Move(temp, target);
                if (ModificationTime != default(DateTime))
                {
                    IOFile.SetLastWriteTime(target, ModificationTime);
                }
                return new CloudServiceWithDataEventArgs<ICloudFile>(FromDisk(service, CloudId, new FileInfo(target)), true, false);
            }
            finally
            {
                if (IOFile.Exists(temp))
                {
                    IOFile.Delete(temp);
                }
            }
        }

        private CloudServiceEventArgs Download(string localPath, CancellationToken cancel)
        {
            string email = service.RequireAccount(OnlineServiceErrors.TransferError);
            string source = service.LocalPath(email, CloudId);
            if (!IOFile.Exists(source))
            {
                throw StandInCloud.Error(OnlineServiceErrors.FileNotFound, ServerErrors.NotFound, "The file no longer exists.");
            }
            bool complete = false;
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                try
                {
                    // Failures of the local side are local errors (the cause is the inner exception).
                    try
                    {
                        using (var output = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                        {
                            var buffer = new byte[BufferSize];
                            long done = 0;
                            long total = input.Length;
                            int read;
                            while (!cancel.IsCancellationRequested && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                output.Write(buffer, 0, read);
                                done += read;
                                FileDownloadingProgress?.Invoke(this, new CloudServiceProgressEventArgs(done, total, read));
                            }
                            complete = !cancel.IsCancellationRequested;
                        }
                    }
                    catch (IOException ex)
                    {
                        throw new CloudServiceException(ex, ex.Message, "Can't write the downloaded file.");
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        throw new CloudServiceException(ex, ex.Message, "Can't write the downloaded file.");
                    }
                }
                finally
                {
                    if (!complete && IOFile.Exists(localPath))
                    {
                        IOFile.Delete(localPath);
                    }
                }
            }
            return complete ? new CloudServiceEventArgs(true, false) : new CloudServiceEventArgs(false, true);
        }
    }

    internal sealed class StandInFolder : StandInFile, ICloudFolder
    {
        private const int PageSize = 100;

        internal StandInFolder(StandInCloudService service, string cloudId, string name,
            DateTime modificationTime, DateTime creationTime)
            : base(service, cloudId, name, 0, modificationTime, creationTime)
        {
        }

        public override bool IsDir { get { return true; } }

        public event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> ChildFound;
        public event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> ChildGot;

        public void FindChildAsync(string name)
        {
            StandInCloudService.RunAsync(() =>
            {
                string folder = ExistingFolder();
                if (!StandInCloud.IsValidName(name))
                {
                    throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.BadRequest, "Not a valid name: " + name);
                }
                ICloudFile child = FromDisk(service, StandInCloud.ChildId(CloudId, name), Path.Combine(folder, name));
                return new CloudServiceWithDataEventArgs<ICloudFile>(child, true, false);
            }, ex => new CloudServiceWithDataEventArgs<ICloudFile>(null, false, false, ex), e => ChildFound?.Invoke(this, e));
        }

        public void GetChildAsync(string cloudId)
        {
            StandInCloudService.RunAsync(() =>
            {
                string name = cloudId != null && cloudId.StartsWith(ChildPrefix) ? cloudId.Substring(ChildPrefix.Length) : null;
                ICloudFile child = StandInCloud.IsValidName(name) ? Item(cloudId) : null;
                if (child == null)
                {
                    throw StandInCloud.Error(OnlineServiceErrors.FileNotFound, ServerErrors.NotFound, "No such item in the folder: " + cloudId);
                }
                return new CloudServiceWithDataEventArgs<ICloudFile>(child, true, false);
            }, ex => new CloudServiceWithDataEventArgs<ICloudFile>(null, false, false, ex), e => ChildGot?.Invoke(this, e));
        }

        public void CreateChildAsync(IUploadFile file, Action<CloudServiceWithDataEventArgs<ICreateResult>> callback)
        {
            StandInCloudService.RunAsync(() =>
            {
                string folder = ExistingFolder();
                string name = file == null ? null : file.Name;
                if (!StandInCloud.IsValidName(name))
                {
                    throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.BadRequest, "Not a valid name: " + name);
                }
                string path = Path.Combine(folder, name);
                string cloudId = StandInCloud.ChildId(CloudId, name);
                if (Directory.Exists(path) || (file.IsDir && IOFile.Exists(path)))
                {
                    throw StandInCloud.Error(OnlineServiceErrors.TransferError, ServerErrors.Conflict, "An item of this name exists: " + name);
                }
                ICreateResult result;
                if (file.IsDir)
                {
                    Directory.CreateDirectory(path);
                    if (file.ModificationTime != default(DateTime))
                    {
                        Directory.SetLastWriteTime(path, file.ModificationTime);
                    }
                    result = new CreateResult(FromDisk(service, cloudId, new DirectoryInfo(path)), true, 0);
                }
                else
                {
                    // The file itself is stored by the upload that follows (replacing one of the same name).
                    result = new CreateResult(new StandInFile(service, cloudId, name, file.Size, file.ModificationTime, file.CreationTime), false, file.Size);
                }
                return new CloudServiceWithDataEventArgs<ICreateResult>(result, true, false);
            }, ex => new CloudServiceWithDataEventArgs<ICreateResult>(null, false, false, ex), callback);
        }

        public void GetItemAsync(string cloudId, Action<CloudServiceWithDataEventArgs<ICloudFile>> callback)
        {
            StandInCloudService.RunAsync(() =>
            {
                bool below = cloudId == CloudId || (cloudId != null && cloudId.StartsWith(ChildPrefix));
                ICloudFile item = below ? Item(cloudId) : null;
                if (item == null)
                {
                    throw StandInCloud.Error(OnlineServiceErrors.FileNotFound, ServerErrors.NotFound, "No such item: " + cloudId);
                }
                return new CloudServiceWithDataEventArgs<ICloudFile>(item, true, false);
            }, ex => new CloudServiceWithDataEventArgs<ICloudFile>(null, false, false, ex), callback);
        }

        public void GetChildrenAsync(Action<CloudServiceWithDataEventArgs<ChildrenParameters>> callback, IPagingEntry nextPage)
        {
            StandInCloudService.RunAsync(() =>
            {
                List<FileSystemInfo> entries = new DirectoryInfo(ExistingFolder()).GetFileSystemInfos()
                    .OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
                int offset = nextPage is PagingEntry ? ((PagingEntry)nextPage).Offset : 0;
                var page = new ChildrenParameters
                {
                    TotalCount = entries.Count,
                    Children = entries.Skip(offset).Take(PageSize)
                        .Select(e => (ICloudFile)FromDisk(service, StandInCloud.ChildId(CloudId, e.Name), e)).ToList(),
                    NextPagingEntry = offset + PageSize < entries.Count ? new PagingEntry(offset + PageSize) : null,
                };
                return new CloudServiceWithDataEventArgs<ChildrenParameters>(page, true, false);
            }, ex => new CloudServiceWithDataEventArgs<ChildrenParameters>(null, false, false, ex), callback);
        }

        private string ChildPrefix
        {
            get { return CloudId == StandInCloud.RootId ? StandInCloud.RootId : CloudId + "/"; }
        }

        /// <summary>Path of this folder; a 404 when it no longer exists.</summary>
        private string ExistingFolder()
        {
            string path = service.LocalPath(service.RequireAccount(OnlineServiceErrors.TransferError), CloudId);
            if (!Directory.Exists(path))
            {
                throw StandInCloud.Error(OnlineServiceErrors.FileNotFound, ServerErrors.NotFound, "The folder no longer exists: " + CloudId);
            }
            return path;
        }

        private StandInFile Item(string cloudId)
        {
            return FromDisk(service, cloudId, service.LocalPath(service.RequireAccount(OnlineServiceErrors.TransferError), cloudId));
        }
    }

    internal sealed class PagingEntry : IPagingEntry
    {
        internal PagingEntry(int offset)
        {
            Offset = offset;
        }

        internal int Offset { get; private set; }
    }

    internal sealed class UploadParameter : IUploadParameter
    {
        internal UploadParameter(Stream stream, long size)
        {
            Stream = stream;
            Size = size;
        }

        internal Stream Stream { get; private set; }
        internal long Size { get; private set; }
    }

    internal sealed class CreateResult : ICreateResult
    {
        private readonly long size;

        internal CreateResult(ICloudFile file, bool isStreamUploaded, long size)
        {
            File = file;
            IsStreamUploaded = isStreamUploaded;
            this.size = size;
        }

        public ICloudFile File { get; private set; }
        public bool IsStreamUploaded { get; private set; }

        public IUploadParameter CreateUploadParemeter(Stream stream)
        {
            long length = stream != null && stream.CanSeek ? stream.Length - stream.Position : size;
            return new UploadParameter(stream, length);
        }
    }
}
