/*
 * Four kinds of job migration content, numbered 0 to 3.
 */
namespace NorveTor.Migration
{
    public enum JobMigrationContent
    {
        Cloud,
        Job ,
        RestorePoint,
        Generation,
    }
}
