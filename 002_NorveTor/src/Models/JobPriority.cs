namespace NorveTor.Models
{
    /// <summary>
    /// RealTime is 0 and Normal is 1.
    /// </summary>
    public enum JobPriority
    {
        /// <summary>
        /// Run the highest priority Job with 100% CPU consuming
        /// While running, other jobs with same priority will be
        /// waiting
        /// </summary>
        RealTime,

        /// <summary>
        /// Run the normal priority Job without limitation in CPU
        /// consuming. While running, this job could co-exist with 
        /// other jobs with same priority.
        /// </summary>
        Normal
    }
}
