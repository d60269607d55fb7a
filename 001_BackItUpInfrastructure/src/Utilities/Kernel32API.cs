using System;
using System.Runtime.InteropServices;

namespace Utilities.WindowsAPI
{
    public static class Kernel32API
    {
        [DllImport("kernel32.dll", EntryPoint = "GetLastError")]
        private static extern int Win32GetLastError();

        [DllImport("libc", EntryPoint = "__errno_location")]
        private static extern IntPtr ErrnoLocation();

        /// <summary>The error the last native call of this thread left: Windows' last error, else errno.</summary>
        public static int GetLastError()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Win32GetLastError();
            }
            return Marshal.ReadInt32(ErrnoLocation());
        }
    }
}
