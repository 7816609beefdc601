/*
 * Extends the profiler data store with cache checks by index, retrieval that can bypass the cache,
 * and cache clearing.
 */
namespace Brareza.Profiling
{
	public interface ICachingProfilerDataStore : IProfilerDataStore
	{
		bool IsCached(int index);

		ProfilerData Retrieve(int index, bool useCache);
		ProfilerData[] RetrieveRange(int index, int length, bool useCache);
		
		void ClearCache();
	}
}
