namespace NorveTor.Models
{
    /// <summary>
    /// Monthly schedule mode
    /// </summary>
    public enum MonthlyMode
    {
        /// <summary>
        /// WeekOfMonth picks a weekday by position, as in the WeekOfMonth enum.
        /// </summary>
        DayOfMonth, // every or a specific day of a month
        WeekOfMonth // first day/weekday/weekend day of every month
    }
}
