/*
 * Maps each WebDavError value from the online-service layer to the application's ErrorCode through
 * a single switch. Several WebDAV errors collapse onto the same code, such as the various upload
 * or download failures. There is no default branch, so any value without a case keeps the initial
 * OnlineUnknownError.
 */
namespace NorveTor.Error
{
    using WebDav = BackItUp.OnlineService.WebDav;

    public class WebDavErrorConverter
    {
        public static ErrorCode ConvertToErrorCode(WebDav.WebDavError webDavError)
        {
            // This starting value is also the result for any WebDavError without a case below.
            ErrorCode errorCode = ErrorCode.OnlineUnknownError;
            switch (webDavError)
            {
                case WebDav.WebDavError.WE_None:
                    errorCode = ErrorCode.ErrorOK;
                    break;
                case WebDav.WebDavError.WE_Failed:
                    errorCode = ErrorCode.Failed;
                    break;
                // A response timeout is reported as an unknown online error, not as
                // NetworkDisconnected.
                case WebDav.WebDavError.WE_GetResponseTimeout:
                    errorCode = ErrorCode.OnlineUnknownError;
                    break;
                case WebDav.WebDavError.WE_UserCancel:
                    errorCode = ErrorCode.UserAbort;
                    break;
                case WebDav.WebDavError.WE_NetDisconnect:
                    errorCode = ErrorCode.NetworkDisconnected;
                    break;
                // HTTP 500 has its own code, OnlineServerError, while the generic WE_ServerError
                // below maps to OnlineRetryFailed.
                case WebDav.WebDavError.WE_HTTPInternalServerError:
                    errorCode = ErrorCode.OnlineServerError;
                    break;
                case WebDav.WebDavError.WE_SessionInvalid:
                    errorCode = ErrorCode.OnlineNotAuthorized;
                    break;
                case WebDav.WebDavError.WE_HTTPInsufficientStorage:
                    errorCode = ErrorCode.OnlineInsufficientSpace;
                    break;
                case WebDav.WebDavError.WE_ServerError:
                    errorCode = ErrorCode.OnlineRetryFailed;
                    break;
                case WebDav.WebDavError.WE_HTTPForbidden:
                    errorCode = ErrorCode.OnlineWebDavForbidden;
                    break;
                // A name conflict and exhausting the retries are reported the same way as a
                // generic server error.
                case WebDav.WebDavError.WE_NameConflict:
                case WebDav.WebDavError.WE_ExceedMaxRetryNumber:
                    errorCode = ErrorCode.OnlineRetryFailed;
                    break;
                // All three upload-side failures, including a bad request on PUT, are presented as
                // one upload failure.
                case WebDav.WebDavError.WE_UploadFilePacketFailed:
                case WebDav.WebDavError.WE_UploadManifestFailed:
                case WebDav.WebDavError.WE_HTTP_PUTBadRequest:
                    errorCode = ErrorCode.OnlineUploadFailed;
                    break;
                case WebDav.WebDavError.WE_RestoreDownloadFailed:
                    errorCode = ErrorCode.OnlineDownloadFailed;
                    break;
                case WebDav.WebDavError.WE_Unknown:
                    errorCode = ErrorCode.OnlineUnknownError;
                    break;
                // Both restore-download variants share the code used for WE_RestoreDownloadFailed.
                case WebDav.WebDavError.WE_DownloadErrorForOnlineSingleFileRestore:
                case WebDav.WebDavError.WE_DownloadErrorForOnlineCollectionRestore:
                    errorCode = ErrorCode.OnlineDownloadFailed;
                    break;

            }
            return errorCode;
        }
    }
}
