using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace NBEngineLib
{
    /// <summary>
    /// Creates and releases the engine's objects: a registered COM class where the runtime has
    /// COM, else the managed class of this assembly that carries the class id; only real COM
    /// objects are released through COM.
    /// </summary>
    public static class ComObject
    {
        public static Type GetTypeFromCLSID(Guid clsid)
        {
            try
            {
                return Marshal.GetTypeFromCLSID(clsid);
            }
            catch (PlatformNotSupportedException)
            {
                return typeof(ComObject).Assembly.GetTypes().First(t => t.IsClass && t.GUID == clsid);
            }
        }

        public static void Release(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }
    }
}
