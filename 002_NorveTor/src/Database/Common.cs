namespace NorveTor.Database
{
    /// <summary>
    /// Database enum; keep the existing numbers unchanged so values already stored as numbers keep
    /// their meaning.
    /// </summary>
    public enum LocalFileState
    {
        UserExclude = 0x0000,
        WaitingForUpload = 0x0001,
        Backedup = 0x0002,
    }

    //
    // Summary:
    //     See the hash algorithms at: http://en.wikipedia.org/wiki/Comparison_of_cryptographic_hash_functions
    //     MD5
    public enum HashAlgorithm
    {
        /// <summary>
        /// The only algorithm defined, numbered 0.
        /// </summary>
        MD5 = 0x0000,
    }

    //
    // Summary:
    //    http://www.sqlite.org/pragma.html
    //    Synchronous
    //    OFF: SQLite continues without syncing as soon as it has handed data off to the operating system. 
    //      If the application running SQLite crashes, the data will be safe, but the database might become corrupted if 
    //      the operating system crashes or the computer loses power before that data has been written to the disk surface. 
    //      On the other hand, some operations are as much as 50 or more times faster with synchronous OFF.
    //    FULL: The SQLite database engine will use the xSync method of the VFS to ensure that all content is safely 
    //      written to the disk surface prior to continuing. This ensures that an operating system crash or power 
    //      failure will not corrupt the database. FULL synchronous is very safe, but it is also slower.
    //
    //    Higher versions of SQLite also support NORMAL synchronous mode.
    public enum PragmaSynchronousMode
    {
        Off = 0,
        Normal = 1,
        Full = 2
    }
}
