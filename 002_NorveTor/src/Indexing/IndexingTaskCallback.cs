/*
 * Two callback interfaces for an IndexingTask: one reports state changes and each indexed file,
 * the other reports file changes.
 */
using NorveTor.Event;

namespace NorveTor.Indexing
{
    public interface IndexingTaskCallback
    {
        void OnTaskStateChanged(IndexingTask task, IndexingState state);
        void OnIndexOneFile(IndexingTask task, IndexingFile file);
    }

    public interface IndexingTaskWatchingCallback
    {
        void OnTaskFileChanged(IndexingTask task, FileChangedEventArgs e);
    }
}
