/*
 * Carries the outcome of a transfer or item: success, the error source, any exception, and an app
 * ErrorCode derived from them. Each constructor fills ErrCode differently. Setting WebDavError
 * recomputes both ErrCode and IsSucceeded.
 */
using System;
using BackItUp.OnlineService.WebDav;
using Utilities.Extensions;

namespace NorveTor.Transfer
{
    public class TransferResult
    {
        public TransferActionType ActionType { get; set; } = TransferActionType.Copy; 
        public TransferResult(bool isSucceeded, TransferError error = TransferError.Ok, Exception ex = null)
        {
            IsSucceeded = isSucceeded;
            TransferError = error;
            Exception = ex;
            // ErrCode is set only when an exception is given. Without one it keeps its default
            // value.
            if (Exception != null)
            {
                if(TransferError == TransferError.NetworkError)
                {
                    ErrCode = NorveTor.Error.ErrorCode.OnlineErrorOriginal;
                }
                else
                {
                    ErrCode = NorveTor.Error.Win32ErrorCodeConverter.ConvertToErrorCode(Exception);
                }
            }
        }

        /// <summary>
        /// Assigning WebDavError runs its setter, which overwrites IsSucceeded with error == OK.
        /// The isSucceeded argument therefore does not survive.
        /// </summary>
        public TransferResult(bool isSucceeded, WebDavError error, Exception ex = null)
        {
            IsSucceeded = isSucceeded;
            WebDavError = error;
            Exception = ex;
            ErrCode = NorveTor.Error.WebDavErrorConverter.ConvertToErrorCode(error);

        }
        public TransferResult(WebDavError error, Exception ex)
            :this(error == WebDavError.OK ? true : false, error, ex)
        {

        }

        /// <summary>
        /// Chains to the (error, exception) constructor, which sets success to error == OK.
        /// </summary>
        public TransferResult(WebDavResult result)
            : this(result.ErrorCode, result.Exception)
        {
        }

        /// <summary>
        /// The field starts as Unknow without running the setter. Results built by the first
        /// constructor therefore keep their own IsSucceeded and ErrCode.
        /// </summary>
        WebDavError webDavError = WebDavError.Unknow;
        public WebDavError WebDavError
        {
            get { return webDavError; }
            set
            {
                webDavError = value;
                ErrCode = NorveTor.Error.WebDavErrorConverter.ConvertToErrorCode(webDavError);
                IsSucceeded = webDavError == WebDavError.OK ? true : false;
            }
        }

        public bool IsSucceeded { get; set; }
        public TransferError TransferError { get; set; }
        public Exception Exception { get; set; }
        public NorveTor.Error.ErrorCode ErrCode { get; set; }
        public string ExtraErrMsg { get; set; }
        /// <summary>
        /// Returns 0 when there is no exception.
        /// </summary>
        public int HResult
        {
            get
            {
                if (Exception != null)
                {
                    return System.Runtime.InteropServices.Marshal.GetHRForException(Exception);
                }
                return 0;
            }
        }
    }
}
