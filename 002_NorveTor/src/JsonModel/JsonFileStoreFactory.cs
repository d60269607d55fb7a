/*
 * Chooses the store by job size: more than 100000 files gets the database-backed store, otherwise
 * the in-memory one. For example, 100000 stays in memory and 100001 uses the database.
 */
using NorveTor.Database;
using NorveTor.Runner;

namespace NorveTor.JsonModel
{
    public sealed class JsonFileStoreFactory
    {
        private static long MAX_MEMORY_JSON_FILE_COUNT = 100000;
        public static IJsonFileStore GetStore(long lTotalCount, IFileStore fileStore)
        {
            
            IJsonFileStore jsonFileStore = null;
            if (lTotalCount > MAX_MEMORY_JSON_FILE_COUNT)
            {
                jsonFileStore = new DatabaseJsonFileStore(lTotalCount, fileStore);
            }
            else
            {
                jsonFileStore = new MemoryJsonFileStore(lTotalCount, fileStore);
            }
            return jsonFileStore;
        }
    }
}
