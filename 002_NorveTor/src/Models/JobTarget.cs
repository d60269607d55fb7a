namespace NorveTor.Models
{
    /// <summary>
    /// None is 0 and means no target chosen.
    /// </summary>
    public enum JobTarget
    {
        None = 0,

        /// <summary>
        /// Backup to the Ellemex cloud
        /// </summary>
        Online,

        /// <summary>
        /// The backup source is hard disk
        /// </summary>
        HardDisk,

        /// <summary>
        /// The backup source is CD/DVD driver
        /// </summary>
        OpticalDisk,

        /// <summary>
        /// Back up to SMB or NFS
        /// </summary>
        LocalNetworkStorage,

        /// <summary>
        /// Back up to bus powered storage device. This is prepared for encryption.
        /// </summary>
        RemovableDisk,
    }
}
