/*
 * Declares callbacks that each receive the JobRunner at init, start, indexing completion, end and
 * uninit.
 */
namespace NorveTor.Runner
{
    public interface IJobRunnerStatusCallback
    {
        void OnJobIndexingCompleted(JobRunner jbr);
        void OnJobStart(JobRunner jbr);
        void OnJobEnd(JobRunner jbr);
        void OnJobInit(JobRunner jbr);
        void OnJobUninit(JobRunner jbr);
    }
}
