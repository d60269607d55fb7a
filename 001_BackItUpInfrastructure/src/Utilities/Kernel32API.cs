using System.Runtime.InteropServices;

namespace Utilities.WindowsAPI
{
    public static class Kernel32API
    {
        /// <summary>The last error a platform call of this thread left.</summary>
        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }
    }
}
