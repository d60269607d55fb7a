/*
 * Classifies an HRESULT, or the HRESULT taken from an exception, into OutOfSpace, IOError or
 * UnknownError by comparing it with three fixed constants. The exception overload gets the value
 * through Marshal.GetHRForException and then delegates to the integer overload.
 */
using System;
using System.Runtime.InteropServices;

namespace NorveTor.Error
{
    public class Win32ErrorCodeConverter
    {
        private const int HR_ERROR_HANDLE_DISK_FULL = -2147024857;
        private const int HR_ERROR_DISK_FULL = -2147024784;
        private const int HR_ERROR_COR_E_IO = -2146232800;
        public static ErrorCode ConvertToErrorCode(int hResult)
        {
            ErrorCode errorCode = ErrorCode.UnknownError;
            // The two tests compare against different constants, so at most one of them matches.
            // Any other value stays UnknownError.
            if (IsDiskFull(hResult) == true)
            {
                errorCode = ErrorCode.OutOfSpace;
            }
            if (IsIOError(hResult) == true)
            { 
                errorCode = ErrorCode.IOError;
            }
            return errorCode;
        }
        public static ErrorCode ConvertToErrorCode(System.Exception e)
        {
            int hResult = GetHResultFromException(e);
            return ConvertToErrorCode(hResult);
        }
        public static int GetHResultFromException(System.Exception e)
        {
            // -1 is returned for a null exception and when GetHRForException throws. It equals
            // none of the constants, so ConvertToErrorCode then yields UnknownError.
            int retVal = -1;
            if (e == null)
            {
                return retVal;
            }
            try
            {
                retVal = Marshal.GetHRForException(e);
            }
            catch
            {
            }
            return retVal;
        }

        public static bool IsDiskFull(int hResult)
        {
            return (hResult == HR_ERROR_HANDLE_DISK_FULL || hResult == HR_ERROR_DISK_FULL);
        }
        public static bool IsIOError(int hResult)
        { 
            return (hResult == HR_ERROR_COR_E_IO);            
        }
    }
}
