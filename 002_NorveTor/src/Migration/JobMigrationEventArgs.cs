/*
 * Handler delegate and event arguments for migration events; each event names a content kind and
 * whether it marks a start.
 */
using NorveTor.Models;
using NorveTor.Native;

namespace NorveTor.Migration
{
    public delegate void JobMigrationEventHandler(object sender, JobMigrationEventArgs e);
}

namespace NorveTor.Migration
{
    public class JobMigrationEventArgs : System.EventArgs
    {
        public JobMigrationContent content { get; set; }
        public bool IsStart { get; set; }
    }
}
