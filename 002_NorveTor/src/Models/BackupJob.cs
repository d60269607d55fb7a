namespace NorveTor.Models
{
    public partial class BackupJob
    {
    }
}
