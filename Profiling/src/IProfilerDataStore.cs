/*
 * A disposable store that takes profiling records in batches, returns them one at a time or as a
 * range by index, and reports a count.
 */
namespace Brareza.Profiling
{
	using System;
	using System.Collections;
	
	public interface IProfilerDataStore : IDisposable
	{
		void Insert(ICollection data);

		ProfilerData Retrieve(int index);
		ProfilerData[] RetrieveRange(int index, int length);

		long Count { get; }
		void Clear();
	}
}
