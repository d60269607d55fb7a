namespace NorveTor.Indexing
{
    // The enumeration order should be keep
    public enum ScanningState
    {
        /// <summary>
        /// Values are implicit; keep this order, as the header says.
        /// </summary>
        Normal,
        TaskRemoved,
        TempStopped
    }
}
