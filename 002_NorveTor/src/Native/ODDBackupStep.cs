/*
 * Lists backup stages as values 0 to 3, from None through Burning.
 */
namespace NorveTor.Native
{
    public enum ODDBackupStep
    {
        None,
        Copying,
        Compressing,
        Burning,
    }
}
