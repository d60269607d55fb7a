/*
 * Carries a WebDAV outcome: an error code along with the server response and the exception that
 * led to it. IsSuccessful looks only at the code, so an OK code counts as success even when a
 * response or exception is attached.
 */
using System;
using WebDav;

namespace BackItUp.OnlineService.WebDav
{
    /// <summary>
    /// An error code with the server response and exception that led to it (both may be null).
    /// </summary>
    public class WebDavResult
    {
        public WebDavResult(WebDavError errorCode, WebDavResponse response = null, Exception exception = null)
        {
            ErrorCode = errorCode;
            Response = response;
            Exception = exception;
        }

        public WebDavError ErrorCode { get; set; }
        public WebDavResponse Response { get; set; }
        public Exception Exception { get; set; }

        public bool IsSuccessful
        {
            get { return ErrorCode == WebDavError.OK; }
        }

        /// <summary>
        /// Replaces the code and the response together and leaves Exception untouched.
        /// </summary>
        public void SetProperties(WebDavError errorCode, WebDavResponse response = null)
        {
            ErrorCode = errorCode;
            Response = response;
        }

        public override string ToString()
        {
            // The exception contributes only its Message; a null Response or Exception prints as
            // empty text.
            return string.Format("WebDavResult: {0}, response: {1}, exception: {2}", ErrorCode, Response, Exception?.Message);
        }
    }
}
