namespace NorveTor.Models
{
    /// <summary>
    /// CompressionLevel already defined in DLL, but not accurate
    /// While CompressLevel is the default one
    /// </summary>
    public enum CompressLevel
    {
        /// <summary>
        /// Values below zero mean no compression; the native CompressionLevel numbers differ, so a
        /// mapping is needed.
        /// </summary>
        CopyFiles   = -2,
        None        = -1,
        Low         = 0,
        Normal      = 1,
        High        = 2,
    }
}
