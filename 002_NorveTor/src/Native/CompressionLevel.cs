namespace NorveTor.Native
{
    /// <summary>
    /// CompressionLevel already defined in DLL, but not accurate
    /// </summary>
    public enum CompressionLevel
    {
        /// <summary>
        /// CL_Hight is 3 and CL_Low is 4; 2 is unused, so map from CompressLevel explicitly.
        /// </summary>
        CL_None = 0,
        CL_Normal,
        CL_Hight = 3,
        CL_Low,
    }
}
