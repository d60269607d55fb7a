/*
 * Turns a raw WebDAV outcome into the error code that callers act on. ConverterFromWebDavResult
 * unpacks an existing result and passes it to WrapWebDavError. WrapWebDavError returns a clean
 * success unchanged and otherwise chooses one code in this order: the caller's cancellation, then
 * a failed HTTP status, then the exception type, and last a fallback for an OK code that still
 * came with an exception.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using WebDav;

namespace BackItUp.OnlineService.WebDav
{
    /// <summary>
    /// Refines a WebDAV error by the user's cancellation, the HTTP status and the exception.
    /// </summary>
    public static class WebDavErrorHandler
    {
        public static WebDavResult ConverterFromWebDavResult(WebDavResult result, CancellationTokenSource cancellationTokenSource)
        {
            // A null result has nothing to refine and becomes Unknown.
            if (result == null)
            {
                return new WebDavResult(WebDavError.Unknown);
            }
            return WrapWebDavError(result.ErrorCode, result.Response, result.Exception, cancellationTokenSource);
        }

        public static WebDavResult WrapWebDavError(WebDavError error, WebDavResponse response, Exception exception, CancellationTokenSource cancellationTokenSource)
        {
            var result = new WebDavResult(error, response, exception);
            // Success needs an OK code, no exception, and either no response or a successful one;
            // an OK code paired with a 404 response falls through and gets a code from its status.
            if (error == WebDavError.OK && exception == null && (response == null || response.IsSuccessful))
            {
                return result;
            }
            // Checked first, so a cancelled operation reports Cancelled even when it also produced
            // an HTTP error or an exception.
            if (cancellationTokenSource != null && cancellationTokenSource.IsCancellationRequested)
            {
                result.ErrorCode = WebDavError.Cancelled;
            }
            else if (response != null && !response.IsSuccessful)
            {
                // The status takes precedence over any exception, and the incoming code is passed
                // along for FromStatusCode to keep where the status alone does not decide.
                result.ErrorCode = FromStatusCode(response.StatusCode, error);
            }
            else if (exception is OperationCanceledException)
            {
                // Not cancelled by the caller, so the request's own timeout fired.
                result.ErrorCode = WebDavError.WE_GetResponseTimeout;
            }
            else if (exception is HttpRequestException || exception is WebException)
            {
                result.ErrorCode = WebDavError.WE_NetDisconnect;
            }
            else if (error == WebDavError.OK)
            {
                // Here the code is OK and an exception came without a failed response; a non-OK
                // code with some other exception keeps its own code.
                result.ErrorCode = exception is IOException ? WebDavError.IOError : WebDavError.Unknown;
            }
            return result;
        }

        private static WebDavError FromStatusCode(int statusCode, WebDavError error)
        {
            switch (statusCode)
            {
                case 401: return WebDavError.WE_SessionInvalid;
                case 403: return WebDavError.WE_HTTPForbidden;
                case 409: return WebDavError.WE_NameConflict;
                case 507: return WebDavError.ServerInsufficientSpace;
                // A TransferFailed answered 400 becomes WE_HTTP_PUTBadRequest; any other code
                // answered 400 stays as it was.
                case 400: return error == WebDavError.TransferFailed ? WebDavError.WE_HTTP_PUTBadRequest : error;
            }
            // 507 is matched above, so it never reaches this branch; other 5xx statuses such as
            // 500 or 503 map here.
            if (statusCode >= 500)
            {
                return WebDavError.WE_HTTPInternalServerError;
            }
            // Any other failure, such as 404, keeps the caller's code, or becomes WE_Failed when
            // that code was OK.
            return error == WebDavError.OK ? WebDavError.WE_Failed : error;
        }
    }
}
