namespace NorveTor.Indexing
{
    // The order the define value should be kept
    public enum IndexingState
    {
        /// <summary>
        /// Values 0 to 2 follow the order of the lifecycle.
        /// </summary>
        Stopped,
        Started,
        Completed,
        Initialized,
        Error
    }
}
