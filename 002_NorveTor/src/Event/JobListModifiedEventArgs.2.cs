namespace NorveTor.Event
{
    /// <summary>
    /// Raised when the job list changes.
    /// </summary>
    public delegate void JobListModifiedEventHandler(object sender, JobListModifiedEventArgs e);
}
