/*
 * Uploads each item that the TransferOnlineMachine base passes to TransferItem. TransferItem
 * builds an upload file around the item's stream, maps the local directory to a remote folder,
 * creates the remote file, and then uploads the stream unless creation already did, turning each
 * outcome into a TransferResult. The cloud calls are asynchronous: CreateFile, GetFile and
 * UploadStream each wait on a ManualResetEvent, rechecking IsStopped every sleepTime so a stop
 * ends the wait early. Folder lookup runs under folderLocker because the base may run several
 * transfers in parallel.
 */
using System;
using System.Threading;
using BackItUp.NLogger;
using BackItUp.OnlineService;
using NorveTor.Cloud;
using NorveTor.Runner;
using BackItUp.Network.Common;
using Alphaleonis.Win32.Filesystem;
using Utilities.Common;

namespace NorveTor.Transfer
{
    class TransferToOnlineMachine : TransferOnlineMachine
    {
        const string LOG_TAG = "TransferToOnlineTask";
        const string MachineName = "TransferToOnlineMachine";

        CloudFolderManager folderManager;
        const string errorUploadCancelled = "Upload Stream is Cancelled";
        Object folderLocker = new Object();

        public TransferToOnlineMachine(IMyCloud cloud, int parallelCount, ITransferCallback callback, string backupRoot)
            : base(cloud, parallelCount, callback, MachineName, LOG_TAG)
        {
            IsStopWhenAllItemTransferred = true;
            this.folderManager = new CloudFolderManager(backupRoot, cloud.CloudProvider);
        }
        /// <summary>
        /// A failure while building the upload file gives LocalError. Otherwise, success needs a
        /// parent folder, a created file and a finished upload or id copy; the error comes from any
        /// CloudServiceException caught or built on the way.
        /// </summary>
        protected override TransferResult TransferItem(TransferItem current)
        {
            bool isCompeleted = false;
            TransferError tranferError = TransferError.Ok;
            CloudServiceException cse = null;
            IUploadFile uploadFile = null;
            _logger.DebugFormat("Transfer file from:{0}", current.PathFrom);

            Exception exception = null;
            // Only I/O and access exceptions from building the upload file, including getting the
            // item stream, are caught; any other exception propagates.
            try
            {
                //Item will not be null because we don't set change item to null for transfer to online
                uploadFile = new UploadFile
                {
                    Name = EncodeName(current.Name),
                    LocalPath = current.PathFrom,
                    ModificationTime = current.ItemModifyTime,
                    CreationTime = current.ItemCreationTime,
                    IsDir = false,
                    OriginalStream = current.GetItemStream(),
                    Size = current.Size                    
                };
            }
            catch (System.IO.IOException ex)
            {
                exception = ex;
                _logger.Debug("IOException: ", ex);
            }
            catch (UnauthorizedAccessException ex)
            {
                exception = ex;
                _logger.Debug("UnauthorizedAccessException: ", ex);
            }

            TransferResult result = null;
            if (exception != null)
            {
                CloudServiceException exThrow = new CloudServiceException(exception, exception.Message, exception.Message);
                // The result carries the wrapper's inner exception when it has one, otherwise the
                // wrapper itself.
                result = new TransferResult(false, TransferError.LocalError, exThrow.InnerException ?? exThrow);
                return result;
            }

            ICloudFolder parent = null;
            try
            {
                //convert local path to remote path then get remote parent
                string remotePath = CloudPathMapper.ConvertTo(Path.GetDirectoryName(uploadFile.LocalPath), folderManager.JobName);
                bool haveError;
                // The lock is needed because parallel transfers share folderManager. isStopped is
                // passed by ref so the lookup can see a stop that arrives during it.
                lock (folderLocker)
                {
                    parent = folderManager.GetFolderFromPath(CloudService.BackupRoot, remotePath,ref isStopped, out haveError, true);
                }

                if (parent != null && !IsStopped)
                {
                    ICreateResult createResult = null;

                    // Without overwrite support, the existing remote file is looked up first and
                    // attached to the upload before creation.
                    if (IsOverwriteSupported())
                    {
                        createResult = CreateFile(parent, uploadFile);
                    }
                    else
                    {
                        uploadFile.CloudFile = GetFile(parent, uploadFile);
                        createResult = CreateFile(parent, uploadFile);
                    }

                    if(createResult != null && createResult.File != null)
                    {
                        createResult.File.File = uploadFile.OriginalStream;
                        if (!IsStopped)
                        {
                            // When creation already uploaded the content, only the cloud id is
                            // copied onto the item.
                            if (!createResult.IsStreamUploaded)
                            {
                                UploadStream(createResult, current);
                            }
                            else
                            {
                                UpdateTransferItemInfo(createResult, current);
                            }

                            isCompeleted = true;
                        }
                        else
                        {
                            LogHelper.OnlineLogger.Debug("Transferring item is stopped by user");
                        }
                    }
                    else
                    {
                        LogHelper.OnlineLogger.Debug(@"Can't create file, it returns null");
                    }
                }
                else if(parent == null)
                {
                    string msg = @"Can't get parent item";
                    LogHelper.OnlineLogger.Warn(msg);
                    cse = new CloudServiceException(OnlineServiceErrors.FileNotFound, msg, msg);
                }
            }
            catch (CloudServiceException ex)
            {
                LogHelper.OnlineLogger.Warn("Tranfer item failed, ex=" + ex.ToString());
                cse = ex;
                // The stream is closed only on a cloud failure; on the upload path, outFile is
                // disposed in UploadStream instead.
                uploadFile?.OriginalStream?.Close();
            }

            // A stop overrides every other outcome: the result is Cancelled, not completed, and
            // carries no exception.
            if (IsStopped)
            {
                isCompeleted = false;
                tranferError = TransferError.Cancelled;
                cse = null;
            }
            else
            {
                tranferError = GetTranferErrorFromException(cse);
            }

            result = new TransferResult(isCompeleted, tranferError, cse);
            return result;
        }


        /// <summary>
        /// Makes CreateChildAsync blocking. It waits until the callback fires or the machine stops,
        /// rethrows an exception reported by the callback, and returns null when stopped before any
        /// reply.
        /// </summary>
        private ICreateResult CreateFile(ICloudFolder parent, IUploadFile uploadFile)
        {
            using (ManualResetEvent waitEvent = new ManualResetEvent(false))
            {
                ICreateResult createResult = null;
                CloudServiceWithDataEventArgs<ICreateResult> eArgs = null;
                Action<CloudServiceWithDataEventArgs<ICreateResult>> createCallback = (e) =>
                {
                    eArgs = e;
                    try
                    {
                        // When a stop ends the wait, the callback may arrive after the using block
                        // has disposed the event; the resulting ObjectDisposedException is
                        // ignored.
                        waitEvent.Set();
                    }
                    catch (ObjectDisposedException) { }
                };

                parent.CreateChildAsync(uploadFile, createCallback);
                // The body is empty: each pass waits up to sleepTime and then rechecks IsStopped,
                // so a stop is noticed within one interval.
                do
                {

                }
                while (IsStopped == false && waitEvent.WaitOne(sleepTime) == false);

                if (eArgs != null && eArgs.Exception != null)
                {
                    throw eArgs.Exception;
                }

                if (eArgs != null)
                {
                    createResult = eArgs.Data;
                }

                return createResult;
            }
        }

        /// <summary>
        /// Uses the same wait pattern. The handler is attached before FindChildAsync so an early
        /// reply is not missed, and it is detached afterwards. Returns null when nothing is found
        /// or the machine stopped; an exception in the event args is not thrown.
        /// </summary>
        private ICloudFile GetFile(ICloudFolder parent, IUploadFile uploadFile)
        {
            using (ManualResetEvent waitEvent = new ManualResetEvent(false))
            {
                ICloudFile foundChild = null;
                CloudServiceWithDataEventArgs<ICloudFile> eArgs = null;
                EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> handler = (object s,
                    CloudServiceWithDataEventArgs<ICloudFile> e) =>
                    {
                        eArgs = e;
                        try
                        {
                            waitEvent.Set();
                        }
                        catch(ObjectDisposedException) { }
                    };

                parent.ChildFound += handler;
                parent.FindChildAsync(uploadFile.Name);
                do
                {

                }
                while (IsStopped == false && waitEvent.WaitOne(sleepTime) == false);
                parent.ChildFound -= handler;

                if (eArgs != null)
                {
                    foundChild = eArgs.Data;
                }

                return foundChild;
            }
        }

        /// <summary>
        /// Uploads the created file's stream, forwards progress to the transfer callback, and
        /// stores the cloud id on the item if the item has none. outFile is disposed before any
        /// exception is thrown. A reported error or an IOException while reading is rethrown, and a
        /// stop with no reply cancels the upload and throws the cancelled error.
        /// </summary>
        private void UploadStream(ICreateResult createResult, TransferItem transferItem)
        {
            ICloudFile outFile = createResult.File;
            using (ManualResetEvent waitEvent = new ManualResetEvent(false))
            {

                CloudServiceWithDataEventArgs<ICloudFile> eArgs = null;
                EventHandler<CloudServiceWithDataEventArgs<ICloudFile>> uploadHandler = (object s,
                    CloudServiceWithDataEventArgs<ICloudFile> e) =>
                    {
                        eArgs = e;
                        try
                        {
                            waitEvent.Set();
                        }
                        catch (ObjectDisposedException) { }
                    };


                EventHandler<CloudServiceProgressEventArgs> progresHandler = (object s, CloudServiceProgressEventArgs e) =>
                {
                    // The lock sends progress notifications for this machine one at a time.
                    lock (this)
                    {
                        if (transferCallback != null)
                        {
                            transferCallback.OnItemTransferProgress(transferItem, new TransferProgress(e.Progress, e.Total, e.LatestSize));
                        }
                    }
                };
                outFile.FileUploadingProgress += progresHandler;
                outFile.FileUploaded += uploadHandler;

                object cancelToken = null;
                try
                {
                    IUploadParameter param = createResult.CreateUploadParemeter(outFile.File);
                    cancelToken = outFile.UploadFileAsync(param);
                    do
                    {

                    }
                    while (IsStopped == false && waitEvent.WaitOne(sleepTime) == false);

                    if (eArgs != null && eArgs.IsSucceeded && string.IsNullOrEmpty(transferItem.CloudId))
                    {
                        transferItem.CloudId = eArgs.Data.CloudId;
                    }
                }
                catch (System.IO.IOException ex)
                {
                    LogHelper.OnlineLogger.Error("Can not read file stream " + ex.ToString());
                    eArgs = new CloudServiceWithDataEventArgs<ICloudFile>(null, false, false, new CloudServiceException(ex, ex.Message, ex.Message));
                }

                outFile.FileUploaded -= uploadHandler;
                outFile.FileUploadingProgress -= progresHandler;

                // The cancel runs only when stopped with no reply yet; any reply, even a failed
                // one, means the upload has already ended.
                if (IsStopped && eArgs == null)
                {
                    outFile.CancelUploadFile(cancelToken);
                }

                try
                {
                    outFile.Dispose();
                }
                catch (System.IO.IOException ex)
                {
                    LogHelper.OnlineLogger.Error("Can't dispose file" + ex.ToString());
                }

                if (eArgs != null && eArgs.Exception != null)
                {
                    throw eArgs.Exception;
                }

                if (eArgs == null && IsStopped)
                {
                    throw new CloudServiceException(OnlineServiceErrors.Unknown, errorUploadCancelled, errorUploadCancelled);
                }
            }
        }


        private void UpdateTransferItemInfo(ICreateResult createResult, TransferItem transferItem)
        {
            if (createResult == null || transferItem == null)
            {
                return;
            }

            transferItem.CloudId = createResult.File.CloudId;

        }
        /// <summary>
        /// Encode name that can cause error
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        String EncodeName(String name)
        {
            // Example: ".config" becomes "_.config"; null, empty and other names are returned
            // unchanged.
            if (!String.IsNullOrEmpty(name) && name[0] == '.')
                name = "_" + name;

            return name;
        }

        /// <summary>
        /// Returns false when the service does not implement ICloudConfiguration; otherwise the
        /// IsOverwriteSupported feature flag decides.
        /// </summary>
        private bool IsOverwriteSupported()
        {
            bool isOverwriteSupported = false;
            ICloudConfiguration cloudConfig = CloudService as ICloudConfiguration;
            if (cloudConfig != null)
            {
                return (cloudConfig.Features & CloudFeatures.IsOverwriteSupported) == CloudFeatures.IsOverwriteSupported;
            }

            return isOverwriteSupported;
        }
    }
}
