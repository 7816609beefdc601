/*
 * Extends ILogDataStore with cache checks, retrieval that can bypass the cache, and cache
 * clearing.
 */
namespace Brareza.LogViewer
{
    public interface ICachingLogDataStore : ILogDataStore
    {
        bool IsCached(int index);
        LogData Retrieve(int index, bool useCache);
        LogData[] RetrieveRange(int index, int length, bool useCache);
        void ClearCache();
    }
}
