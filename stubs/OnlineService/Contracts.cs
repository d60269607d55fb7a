// Stand-in for the public types of the vendor cloud client SDK (namespace BackItUp.OnlineService):
// providers, the service/file/folder interfaces, event arguments and the exception, written from
// the engine's calls. The working implementation behind them is in StandInCloud*.cs.
using System;
using System.Collections.Generic;
using System.IO;
using BackItUp.Network.Common;
using Newtonsoft.Json.Linq;

namespace BackItUp.OnlineService
{
    /// <summary>Cloud providers. OneDrive and Microsoft name the same provider.</summary>
    public enum CloudStorageProvider
    {
        None = 0,
        Ellemex,
        V2Provider,
        V3Provider,
        Google,
        Amazon,
        Microsoft,
        OneDrive = Microsoft,
        PreStDrive,
        WebDav,
    }

    /// <summary>Identity of the calling application, set before a service is created.</summary>
    public static class CloudClientKeys
    {
        public static string ClientId { get; set; }
        public static string ClientSecret { get; set; }
    }

    [Flags]
    public enum CloudFeatures
    {
        IsOverwriteSupported = 1,
    }

    /// <summary>Optional capabilities of a service.</summary>
    public interface ICloudConfiguration
    {
        CloudFeatures Features { get; }
    }

    public interface ICloudService
    {
        bool IsAuthorized { get; }

        event EventHandler<CloudServiceEventArgs> Authorized;
        event EventHandler<CloudServiceEventArgs> Revoked;
        event EventHandler<CloudServiceEventArgs> ServiceSubscribed;
        event EventHandler<ProxyAuthorizationRequiredEventArgs> ProxyAuthorizationRequired;

        /// <summary>Signs in; answers later through Authorized.</summary>
        void Authorize(string email, string password);
        /// <summary>Signs out; answers later through Revoked.</summary>
        void Revoke();
        /// <summary>Fetches user and subscription; answers later through ServiceSubscribed.</summary>
        void SubscribeService();
        /// <summary>Takes a token of an earlier installation; IsAuthorized is updated at once.</summary>
        void MigrateToken(string token);
        /// <summary>Takes a token; IsAuthorized is updated at once.</summary>
        void SetToken(string token);
        /// <summary>Persists the token in the service's root folder.</summary>
        void SaveData();

        IUserService UserService { get; }
        ICloudFolder RestoreRoot { get; }
        ICloudFolder BackupRoot { get; }
    }

    public interface IUserService
    {
        IStorageUser User { get; }
        IStorageSubscription Subscription { get; }
        event EventHandler<CloudServiceEventArgs> UserReady;
        event EventHandler<CloudServiceEventArgs> SubscriptionsReady;
        /// <summary>Answers on another thread through UserReady.</summary>
        void RequestUser();
        /// <summary>Answers on another thread through SubscriptionsReady.</summary>
        void RequestSubscriptions();
    }

    public interface IStorageUser
    {
        string Email { get; }
        string Firstname { get; }
        string Lastname { get; }
        string Displayname { get; }
        /// <summary>Reads the JSON that ToString writes.</summary>
        void FromObject(JObject obj);
    }

    public interface IStorageSubscription
    {
        bool IsPaidVersion { get; }
        bool IsProFeatureEnable { get; }
        bool IsUnlimitedAccount { get; }
        long? TotalSpace { get; }
        long? UsedSpace { get; }
        /// <summary>Reads the JSON that ToString writes.</summary>
        void FromObject(JObject obj);
    }

    public interface ICloudFile : IDisposable
    {
        string CloudId { get; }
        string Name { get; }
        long Size { get; }
        bool IsDir { get; }
        DateTime ModificationTime { get; }
        DateTime CreationTime { get; }
        /// <summary>The content stream to upload (set by the caller before UploadFileAsync).</summary>
        Stream File { get; set; }

        event EventHandler<CloudServiceProgressEventArgs> FileUploadingProgress;
        event EventHandler<CloudServiceProgressEventArgs> FileDownloadingProgress;
        event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> FileUploaded;
        event EventHandler<CloudServiceEventArgs> FileDownloaded;

        /// <summary>Starts the upload; returns the token for CancelUploadFile.</summary>
        object UploadFileAsync(IUploadParameter parameter);
        void CancelUploadFile(object token);
        /// <summary>Starts the download to localPath; returns the token for CancelDownloadFile.</summary>
        object DownloadFileAsync(string localPath);
        void CancelDownloadFile(object token);
        /// <summary>Closes the File stream.</summary>
        void Close();
    }

    public interface ICloudFolder : ICloudFile
    {
        event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> ChildFound;
        event EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> ChildGot;

        /// <summary>Looks a direct child up by name; not found is a success with Data null.</summary>
        void FindChildAsync(string name);
        /// <summary>Fetches a direct child by cloud id (ChildGot).</summary>
        void GetChildAsync(string cloudId);
        /// <summary>Creates a child folder, or a file entry to upload into; an existing folder or a
        /// name clash with the other kind gives ServiceError Conflict.</summary>
        void CreateChildAsync(IUploadFile file, Action<CloudServiceWithDataEventArgs<ICreateResult>> callback);
        /// <summary>Fetches any item below this folder by cloud id.</summary>
        void GetItemAsync(string cloudId, Action<CloudServiceWithDataEventArgs<ICloudFile>> callback);
        /// <summary>Lists one page of children; nextPage null asks for the first page.</summary>
        void GetChildrenAsync(Action<CloudServiceWithDataEventArgs<ChildrenParameters>> callback, IPagingEntry nextPage);
    }

    /// <summary>Opaque position of the next page of a listing.</summary>
    public interface IPagingEntry
    {
    }

    /// <summary>Opaque upload request made by ICreateResult.CreateUploadParemeter.</summary>
    public interface IUploadParameter
    {
    }

    public class ChildrenParameters
    {
        /// <summary>Null on the last page.</summary>
        public IPagingEntry NextPagingEntry { get; set; }
        public int TotalCount { get; set; }
        public IEnumerable<ICloudFile> Children { get; set; }
    }

    public interface ICreateResult
    {
        ICloudFile File { get; }
        /// <summary>True when nothing is left to upload (folders).</summary>
        bool IsStreamUploaded { get; }
        IUploadParameter CreateUploadParemeter(Stream stream);
    }

    public interface IUploadFile
    {
        string Name { get; set; }
        string LocalPath { get; set; }
        DateTime ModificationTime { get; set; }
        DateTime CreationTime { get; set; }
        bool IsDir { get; set; }
        Stream OriginalStream { get; set; }
        long Size { get; set; }
        /// <summary>The existing remote file this one replaces, if known.</summary>
        ICloudFile CloudFile { get; set; }
    }

    public class UploadFile : IUploadFile
    {
        public string Name { get; set; }
        public string LocalPath { get; set; }
        public DateTime ModificationTime { get; set; }
        public DateTime CreationTime { get; set; }
        public bool IsDir { get; set; }
        public Stream OriginalStream { get; set; }
        public long Size { get; set; }
        public ICloudFile CloudFile { get; set; }
    }

    public class CloudServiceEventArgs : EventArgs
    {
        public CloudServiceEventArgs(bool isSucceeded, bool isCancelled, CloudServiceException exception = null)
        {
            IsSucceeded = isSucceeded;
            IsCancelled = isCancelled;
            Exception = exception;
        }

        public bool IsSucceeded { get; private set; }
        public bool IsCancelled { get; private set; }
        public CloudServiceException Exception { get; private set; }
    }

    public class CloudServiceWithDataEventArgs<T> : CloudServiceEventArgs
    {
        public CloudServiceWithDataEventArgs(T data, bool isSucceeded, bool isCancelled, CloudServiceException exception = null)
            : base(isSucceeded, isCancelled, exception)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }

    public class CloudServiceProgressEventArgs : EventArgs
    {
        public CloudServiceProgressEventArgs(long progress, long total, int latestSize, Exception exception = null)
        {
            Progress = progress;
            Total = total;
            LatestSize = latestSize;
            Exception = exception;
        }

        /// <summary>Bytes moved so far.</summary>
        public long Progress { get; private set; }
        public long Total { get; private set; }
        /// <summary>Bytes moved since the previous progress event.</summary>
        public int LatestSize { get; private set; }
        public Exception Exception { get; private set; }
    }

    public class ProxyAuthorizationRequiredEventArgs : EventArgs
    {
        public ProxyAuthorizationRequiredEventArgs(string proxyUri, string proxyName)
        {
            ProxyUri = proxyUri;
            ProxyName = proxyName;
        }

        public string ProxyUri { get; private set; }
        public string ProxyName { get; private set; }
    }

    public class CloudServiceException : Exception
    {
        private readonly string detail;

        public CloudServiceException(OnlineServiceErrors errorCode, string message, string detail)
            : this(errorCode, ServerErrors.None, message, detail)
        {
        }

        /// <summary>A local failure: ErrorCode is InitialIntialError and the cause is InnerException.</summary>
        public CloudServiceException(Exception innerException, string message, string detail)
            : base(message, innerException)
        {
            ErrorCode = OnlineServiceErrors.InitialIntialError;
            ServiceError = ServerErrors.None;
            this.detail = detail;
        }

        internal CloudServiceException(OnlineServiceErrors errorCode, ServerErrors serviceError, string message, string detail = null)
            : base(message)
        {
            ErrorCode = errorCode;
            ServiceError = serviceError;
            this.detail = detail;
        }

        public OnlineServiceErrors ErrorCode { get; private set; }

        /// <summary>HTTP status of the failed server call, None for local failures.</summary>
        public ServerErrors ServiceError { get; private set; }

        public override string ToString()
        {
            string text = string.Format("{0} [{1}, {2}]", base.ToString(), ErrorCode, ServiceError);
            return string.IsNullOrEmpty(detail) || detail == Message ? text : text + " " + detail;
        }
    }

    public static class CloudIdExtensions
    {
        /// <summary>True for the cloud id of the storage root.</summary>
        public static bool IsEllemexStorageRootId(this string cloudId)
        {
            return cloudId == StandInCloud.RootId;
        }
    }
}
