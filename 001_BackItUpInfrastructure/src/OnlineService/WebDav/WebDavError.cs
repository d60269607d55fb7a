namespace BackItUp.OnlineService.WebDav
{
    /// <summary>
    /// Outcome of a WebDAV operation. The error converter reads the WE_* names, the transfers write
    /// the short names; the short names are aliases of the WE_* value that means the same.
    /// </summary>
    public enum WebDavError
    {
        WE_None = 0,
        WE_Failed,
        WE_GetResponseTimeout,
        WE_UserCancel,
        WE_NetDisconnect,
        WE_HTTPInternalServerError,
        WE_SessionInvalid,
        WE_HTTPInsufficientStorage,
        WE_ServerError,
        WE_HTTPForbidden,
        WE_NameConflict,
        WE_ExceedMaxRetryNumber,
        WE_UploadFilePacketFailed,
        WE_UploadManifestFailed,
        WE_HTTP_PUTBadRequest,
        WE_RestoreDownloadFailed,
        WE_Unknown,
        WE_DownloadErrorForOnlineSingleFileRestore,
        WE_DownloadErrorForOnlineCollectionRestore,

        OK = WE_None,
        None = WE_None,
        Unknown = WE_Unknown,
        Unknow = WE_Unknown,
        Cancelled = WE_UserCancel,
        ServerInsufficientSpace = WE_HTTPInsufficientStorage,
        TransferFailed = WE_UploadFilePacketFailed,
        CreateFolderFailed = WE_Failed,
        OperationFailed = WE_Failed,
        IOError = WE_RestoreDownloadFailed,
        QueryResourceError = WE_DownloadErrorForOnlineCollectionRestore,
    }
}
