/*
 * Delegate that takes a sender and one IndexingFile and returns a bool.
 */
namespace NorveTor.Indexing
{
    public delegate bool FileFoundCallback(object sender, IndexingFile oneFile);
}
