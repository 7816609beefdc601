using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.Profiling
{
	/// <summary>
	/// Wraps an ICachingProfilerDataStore to provide caching on top of a
	/// ProfilerDataStore that does not do much of its own caching.
	/// </summary>
	public class ProfilerDataStoreCache: IDisposable
	{
        /// <summary>
        /// Used by the single-argument constructor; a hint of zero or less turns trimming off
        /// entirely.
        /// </summary>
        private const int DefaultCacheSize = 100;
        /// <summary>
        /// PopulateCache scans from index - 20 (floored at 0) up to index + 19, so one miss can
        /// load up to 40 entries.
        /// </summary>
        private const int AcquisitionRadius = 20;

		private ICachingProfilerDataStore dataStore;
		private readonly int cacheSizeHint;

		/// <summary>
		/// Keyed by int index, holding CacheEntry objects; its SyncRoot guards both this list and
		/// trimQueue.
		/// </summary>
		private SortedList cache = new SortedList();
		/// <summary>
		/// Least recently used order: position 0 is trimmed first and a touched index moves to the
		/// end.
		/// </summary>
		private ArrayList trimQueue = new ArrayList();
        private Thread trimCacheThread;
        /// <summary>
        /// Only used to wake the trim thread early; it is always taken inside the cache lock and
        /// never the other way round.
        /// </summary>
        private object trimSyncRoot = new object();
	
		/// <summary>
		/// Initializes a ProfilerDataStoreCache with the given data store that uses the default cache size.
		/// </summary>
		/// <param name="dataStore">The ICachingProfilerDataStore to use.</param>
		public ProfilerDataStoreCache(ICachingProfilerDataStore dataStore):
            this(dataStore, DefaultCacheSize)
		{
		}
	
		/// <summary>
		/// Initializes a ProfilerDataStoreCache with the given data store and custom cache size.
		/// </summary>
		/// <param name="dataStore">The ICachingProfilerDataStore to use.</param>
		/// <param name="cacheSizeHint">The size of the cache that will be maintained.</param>
		public ProfilerDataStoreCache(ICachingProfilerDataStore dataStore, int cacheSizeHint)
		{
			this.dataStore = dataStore;
			this.cacheSizeHint = cacheSizeHint;

            // The trimming thread lives as long as this object; it waits on trimSyncRoot with a
            // five-second timeout, so it trims even without a signal.
            trimCacheThread = new Thread(new ThreadStart(this.AsyncTrimCache));
            // A background thread, so it does not keep the process alive at exit.
            trimCacheThread.IsBackground = true;
            trimCacheThread.Start();
		}

		/// <summary>
		/// Returns the underlying data store from which data is cached.
		/// </summary>
		public ICachingProfilerDataStore DataStore
		{
			get
			{
				return dataStore;
			}
		}
	
		/// <summary>
		/// Returns the cache size hint that specifies how many entries are
		/// kept in memory.
		/// </summary>
		public int CacheSizeHint
		{
			get
			{
				return cacheSizeHint;
			}
		}

        public virtual bool IsCached(int index)
        {
            lock (cache.SyncRoot)
            {
                return cache.ContainsKey(index);
            }
        }

        /// <summary>
        /// Clears the cache so when new data is requested, the DataStore is
        /// accessed.
        /// </summary>
        public virtual void ClearCache()
        {
            // synchronize access to the in-memory cache.
            lock (cache.SyncRoot)
            {
                // clear the sorted list of indexes and the trim queue.  the
                // order of these operations doesn't matter because the SyncRoot
                // is locked for both queue access (in RequeueIndex) and access
                // to the cache (other methods).
                cache.Clear();
                // The cache and the queue are cleared together so that no queue entry refers to a
                // removed index.
                ClearQueue();
            }
        }

		/// <summary>
		/// Retrieves ProfilerData at the given index.  If the ProfilerData is not in cache, 
		/// a range around the index is get from the data store.  The ProfilerData object at
		/// the given index is returned.
		/// </summary>
		/// <param name="index">Index of the data to return; index must be reasonable greater than zero and the ProfilerDataStore must be Populated.</param>
		/// <returns>The data at the given zero-based index.  When cached, the data is actually a cloned copy of the original data object.  Use a DataTransfer objects to make changes to a ProfilerDataStore.</returns>
		public virtual ProfilerData Retrieve(int index)
		{
			// Lookup and repopulation share one lock so no other thread can trim between the miss
			// and the fill.
			lock (cache.SyncRoot)
			{
				// try to retrieve from the cache
				ProfilerData data = RetrieveFromCache(index);
	
				// if the retrieve returned null, we need to repopulate the cache
				if (data == null)
				{
					data = PopulateCache(index);
				}
	
				return data;
			}
		}

		private ProfilerData RetrieveFromCache(int index)
		{
            lock (cache.SyncRoot)
            {
                // SortedList's indexer returns null for a missing key, so a miss gives null and
                // does not throw.
                CacheEntry entry = cache[index] as CacheEntry;
                if (entry == null)
                {
                    return null;
                }

                // A hit counts as a use, so the index moves to the back of the trim queue.
                RequeueIndex(index);
                return entry.Data;
            }
		}

        /// <summary>
        /// Caches the given data at the given index.  The data stored in this
        /// cache must be distinct from the underlying data store, since this is
        /// just a cache of that data store.  Use a DataTransaction to update the
        /// underlying data store.
        /// 
        /// Pass a reference->null data parameter to clear an item from the cache,
        /// meaning that the next call to Retrieve will result in access to the
        /// data store.
        /// </summary>
        /// <param name="index">The index of the item to cache.</param>
        /// <param name="data">The data to store in the cache.</param>
        public virtual void ManualCache(int index, ProfilerData data)
        {
			lock (cache.SyncRoot)
			{
                if (data == null)
                {
                    // Passing null data evicts the entry and its queue slot together.
                    cache.Remove(index);
                    DequeueIndex(index);
                }
                else
                {
                    // try to retrieve from the cache
                    CacheEntry entry = cache[index] as CacheEntry;
                    if (entry == null)
                    {
                        cache[index] = new CacheEntry(index, data);
                        EnqueueIndex(index);

                        // Only a new entry grows the cache, so only this path may need a trim
                        // signal.
                        TrimCache();
                    }
                    else
                    {
                        entry.Data = data;
                        RequeueIndex(index);
                    }
                }
			}
        }

        /// <summary>
        /// Caches a single item at the given index.  If the item is already
        /// in the cache, this moves it up in the caches MRU list to ensure
        /// that the item is kept in cache for a longer period of time.  This
        /// call returns true if the item was already cached, false if cache
        /// resulted from this call.
        /// </summary>
        /// <param name="index">The index of the item to cache.</param>
		public virtual bool Cache(int index)
		{
			lock (cache.SyncRoot)
			{
                // True only when the store returned exactly one item for this index.
                return CacheRange(index, 1) == 1;
			}
		}

		/// <summary>
		/// Invlaidates the data at the given index, removing it from the cache.  A subsequent call to
		/// Retrieve will access the DataStore.
		/// </summary>
		/// <param name="index">The index of the ProfilerData to invalidate.</param>
		public virtual void Invalidate(int index)
		{
            lock (cache.SyncRoot)
            {
                cache.Remove(index);
                DequeueIndex(index);
            }
		}

        /// <summary>
        /// Caches a range of data and optionally returns the value at a certain
        /// index as a reference parameter.  Pass -1 as the index to return to
        /// not return anything.  In either case, the return value gives the number
        /// of items successfully cached at the given index.
        /// </summary>
        protected virtual int CacheRangeInternal(int index, int length, int returnIndex, ref ProfilerData returnData)
        {
            // get the data from the data store
            ProfilerData[] values = dataStore.RetrieveRange(index, length, false);

            // The store read above happens outside the lock, so a slow store does not block cache
            // readers.
            lock (cache.SyncRoot)
            {
                // store individual items in cache
                for (int i = 0; i < values.Length; i++)
                {
                    int currentIndex = index + i;

                    // try to retrieve from the cache
                    CacheEntry entry = cache[currentIndex] as CacheEntry;
                    if (entry == null)
                    {
                        // A new index goes into the cache and onto the end of the queue together,
                        // keeping both in step.
                        cache[currentIndex] = new CacheEntry(currentIndex, values[i]);
                        EnqueueIndex(currentIndex);
                    }
                    else
                    {
                        entry.Data = values[i];
                        RequeueIndex(currentIndex);
                    }

                    // see if this value needs to be returned
                    if (currentIndex == returnIndex)
                    {
                        returnData = values[i];
                    }

                    // Runs per item, so a long range can signal the trim thread several times.
                    TrimCache();
                }
            }

            // Counts items the store returned, which can be fewer than length near the end of the
            // data.
            return values.Length;
        }

        /// <summary>
        /// Caches a range of items.  This may be used to retrieve more data
        /// from the underlying data store than is currently being cached.  This
        /// call returns the number of items successfully cached.
        /// </summary>
		public int CacheRange(int index, int length)
		{
            ProfilerData returnData = null;
            // -1 matches no currentIndex, so nothing is captured in returnData.
            return CacheRangeInternal(index, length, -1, ref returnData);
		}

        private ProfilerData PopulateCache(int index)
        {
            ProfilerData indexData = null;

            lock (cache.SyncRoot)
            {
                // iterate over the range of data acquisition, looking for data that
                // has yet to be cached.
                int consistentStart = 0, consistentEnd = 0;
                int mode = 0;
                // Example: index 5 scans 0..24; index 50 scans 30..69. Entries already cached are
                // only requeued.
                for (int i = Math.Max(0, index - AcquisitionRadius); i < index + AcquisitionRadius; i++)
                {
                    // mode 0 searches for the first uncached index; mode 1 extends that gap until
                    // a cached index or the last index of the window.
                    if (mode == 0)
                    {
                        // looking for an index that hasn't been cached
                        if (cache[i] == null)
                        {
                            consistentStart = i;
                            mode = 1;
                        }
                        else
                        {
                            RequeueIndex(i);
                        }
                    }
                    else if (mode == 1)
                    {
                        // looking for a cached index, or the end of the range
                        if (cache[i] != null || i == index + AcquisitionRadius - 1)
                        {
                            // The cached index that closes a gap is loaded along with it, and the
                            // last window index is included when the gap runs to the end.
                            consistentEnd = i;
                            mode = 0;

                            // cache the consistent range
                            int consistentLength = consistentEnd - consistentStart + 1;

                            // A short read means the store has no more data, so later gaps are
                            // skipped and indexData may stay null.
                            if (CacheRangeInternal(consistentStart, consistentLength, index, ref indexData) < consistentLength)
                            {
                                // stop processing if we didn't get all the input data requested
                                break;
                            }
                        }
                    }
                }
            }

            // Null when the store had no data for index.
            return indexData;
        }

        // WARNING: read through the rest of these methods to make sure the
        // caller is locking the cache sync object before calling!

        private void ClearQueue()
        {
            // this private method doesn't have its own sycnronized block...
            System.Diagnostics.Debug.Assert(Monitor.IsEntered(cache.SyncRoot));

            trimQueue.Clear();
        }

        private void RequeueIndex(int index)
        {
            // this private method doesn't have its own sycnronized block...
            System.Diagnostics.Debug.Assert(Monitor.IsEntered(cache.SyncRoot));

            // this will take a long time...

            // find the index
            int pos = trimQueue.IndexOf(index);
            // IndexOf is a linear scan, so each requeue costs time in proportion to the queue
            // length.
            if (pos >= 0)
            {
                // move it to the end if necessary
                if (pos < trimQueue.Count - 1)
                {
                    trimQueue.RemoveAt(pos);
                    trimQueue.Add(index);
                }
            }
            else
            {
                // we should have been enqueued at cache time...
                trimQueue.Add(index);
            }
        }

        private void EnqueueIndex(int index)
        {
            // this private method doesn't have its own sycnronized block...
            System.Diagnostics.Debug.Assert(Monitor.IsEntered(cache.SyncRoot));

            trimQueue.Add(index);
        }

        private void DequeueIndex(int index)
        {
            // this private method doesn't have its own sycnronized block...
            System.Diagnostics.Debug.Assert(Monitor.IsEntered(cache.SyncRoot));

            // ArrayList.Remove boxes the int and removes its first equal value; an index not in
            // the queue is ignored.
            trimQueue.Remove(index);
        }

        private void TrimCache()
        {
            // if there's no limit, do nothing
            if (cacheSizeHint <= 0)
            {
                return;
            }

            lock (cache.SyncRoot)
            {
                // get the cache count
                int cacheCount = cache.Count;

                // see the count over the target plus some fudge factor that
                // gives us some extra pointer overhead
                int trimCount = cacheCount - cacheSizeHint;
                // Example: with a hint of 100, the thread is signalled once the cache holds 111 or
                // more entries.
                if (trimCount > cacheSizeHint / 10) // 10% fudge factor
                {
                    // try to trim the cache
                    lock (trimSyncRoot)
                    {
                        // PulseAll only wakes the trim thread; the entries are removed later on
                        // that thread, not here.
                        Monitor.PulseAll(trimSyncRoot);
                    }
                }
            }
        }

        private void AsyncTrimCache()
        {
            while (true)
            {
                try
                {
                    // wait a few seconds
                    lock (trimSyncRoot)
                    {
                        // Returns on a pulse or after five seconds, whichever comes first.
                        Monitor.Wait(trimSyncRoot, 5000);
                    }

                    lock (cache.SyncRoot)
                    {
                        // get the cache count
                        int cacheCount = cache.Count;

                        // see the count over the target plus some fudge factor that
                        // gives us some extra pointer overhead
                        int trimCount = cacheCount - cacheSizeHint;
                        // The same threshold TrimCache uses, checked again under the lock because
                        // the count may have changed since the pulse.
                        if (cacheSizeHint > 0 && trimCount > cacheSizeHint / 10) // 10% fudge factor
                        {
                            for (int i = 0; i < trimCount; i++)
                            {
                                // Removes the oldest trimCount indexes. Example: 115 entries with
                                // a hint of 100 drops the 15 oldest.
                                int oldIndex = (int)trimQueue[i];
                                cache.Remove(oldIndex);
                            }

                            // remove old indexes and then trim sorted list
                            trimQueue.RemoveRange(0, trimCount);

                            // a good time for this
                            cache.TrimToSize();
                        }

                        // Runs on every pass of the loop, including the five-second timeouts with
                        // nothing trimmed.
                        GC.Collect();
                    }
                }
                catch (Exception e)
                {
                    // collection may have been modified
                    Trace.WriteLine(e.ToString());
                    // Yields the thread, then the loop goes back to waiting.
                    Thread.Sleep(0);
                }
            }
        }

        public object SyncRoot
        {
            get
            {
                // The same object that locks the cache internally, so callers can hold it across
                // several calls.
                return cache.SyncRoot;
            }
        }

        public virtual void Dispose()
        {
            if (trimCacheThread != null)
            {
                // Stops the trim loop; after this, nothing trims the cache.
                trimCacheThread.Abort();
                trimCacheThread = null;
            }
        }

        private class CacheEntry
        {
            private int index;
            private ProfilerData data;
            private static object syncRoot = new object();

            public CacheEntry(int index, ProfilerData data)
            {
                this.index = index;
                this.data = data;
            }

            public int Index
            {
                get
                {
                    return index;
                }
            }

            public ProfilerData Data
            {
                get
                {
                    return data;
                }
                set
                {
                    data = value;
                }
            }
        }
	}
}
