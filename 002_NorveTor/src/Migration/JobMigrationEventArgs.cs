using NorveTor.Models;
using NorveTor.Native;

namespace NorveTor.Migration
{
    /// <summary>
    /// Raised during job migration.
    /// </summary>
    public delegate void JobMigrationEventHandler(object sender, JobMigrationEventArgs e);
}
