// Stand-in for the error enums of the vendor cloud client SDK (namespace BackItUp.Network.Common).
// Only the members the engine names, plus the HTTP statuses the stand-in itself reports.
namespace BackItUp.Network.Common
{
    /// <summary>Kind of failure of a cloud call (CloudServiceException.ErrorCode).</summary>
    public enum OnlineServiceErrors
    {
        Unknown = 0,
        Unauthorized,
        InitialIntialError,
        InitialAssemblyError,
        LocalFileIOError,
        TransferError,
        TransferSessionExpirationError,
        FileNotFound,
        ERROR_NETWORK_DISCONNECTION,
        ERROR_NETWORK_TIMEOUT,
        ERROR_OUTOFSPACE,
        ERROR_AUTHENTICATION_FAILED,
        ERROR_INVALID_FILE_VERSION,
        ERROR_LOGIN_FORBIDDEN,
    }

    /// <summary>
    /// HTTP status of the failed server call (CloudServiceException.ServiceError). Only named values
    /// are ever put into an exception (FailedFile serialises it with XmlSerializer).
    /// </summary>
    public enum ServerErrors
    {
        None = 0,
        BadRequest = 400,
        NotAuthorized = 401,
        InsufficientSubscription = 402,
        NotFound = 404,
        Conflict = 409,
        InternalServerError = 500,
        InMentanceMode = 503,
    }
}
