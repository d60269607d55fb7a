/*
 * Defines the indexing contract. An implementation opens a store at a directory, creates and
 * registers tasks from jobs, forces rescans, and lists or streams indexed files, with the last
 * error code readable afterwards. One JobIndexingService, created when the type is initialized, is
 * handed to every caller.
 */
using NorveTor.Error;
using NorveTor.Indexing.Internal;
using NorveTor.Models;
using System.Collections.Generic;

namespace NorveTor.Indexing
{
    public abstract class IndexingService
    {
        public abstract bool Open(string directoryPath);
        public abstract void Close();
        public abstract IndexingTask NewTask(Job job);
        public abstract bool AddTask(IndexingTask task);
        public abstract bool RemoveTask(IndexingTask task);
        public abstract bool ForceScanTask(IndexingTask task);
        public abstract List<IndexingFile> GetFiles(IndexingTask task, bool includeFolders = false);
        public abstract List<IndexingFile> GetFiles(IndexingTask task, ref bool isCancelled, bool includeFolders = false);
        public abstract bool GetIndexedFiles(IndexingTask task, FileFoundCallback fileFoundCallback);
        public abstract ErrorCode GetLastErrorCode(ref string extraMsg);

        /// <summary>
        /// Built once at type initialization, so every read of SharedInstance returns the same
        /// object.
        /// </summary>
        static private JobIndexingService _instance = new JobIndexingService();
        static public IndexingService SharedInstance
        {
            get { return _instance; }
        }
    }
}
