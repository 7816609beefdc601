/*
 * Keeps part of a log store in memory, keyed by integer entry index, in front of an
 * ICachingLogDataStore. A miss in Retrieve loads every uncached run inside a window around the
 * requested index through one bulk fetch per run. A recency list orders the cached indexes from
 * least to most recently used. Once the entry count passes the size hint by more than a tenth, a
 * background thread evicts the oldest entries. Every change to the map or the list happens under
 * the cache's SyncRoot, and callers can take the same lock through the SyncRoot property.
 */
using System;
using System.Collections;

namespace Brareza.LogViewer
{
    public class LogDataStoreCache : IDisposable
    {
        private class CacheEntry
        {
            private static Object syncRoot = new Object();

            private int index;
            private LogData data;

            public CacheEntry ( int index, LogData data )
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

            public LogData Data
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
        };

        private const int DefaultCacheSize = 100;
        /// <summary>
        /// Half-width of the window that PopulateCache scans around a missed index: from index -
        /// 20, clipped at zero, up to index + 19.
        /// </summary>
        private const int AcquisitionRadius = 20;

        private ICachingLogDataStore dataStore;

        /// <summary>
        /// cache maps an index to its CacheEntry; trimQueue holds the same indexes from least
        /// recently used at the front to most recently used at the back, and evictions take from
        /// the front.
        /// </summary>
        private SortedList cache = new SortedList ();
        private ArrayList trimQueue = new ArrayList ();
        private readonly int cacheSizeHint;

        public LogDataStoreCache ( ICachingLogDataStore dataStore )
            : this ( dataStore, DefaultCacheSize )
        {
        }

        private System.Threading.Thread trimCacheThread;
        private Object trimSyncRoot = new Object ();

        public LogDataStoreCache ( ICachingLogDataStore dataStore, int cacheSizeHint )
        {
            this.dataStore = dataStore;
            this.cacheSizeHint = cacheSizeHint;

            // The trim thread starts with the cache and runs until Dispose aborts it; because it
            // is a background thread, it does not keep the process alive.
            this.trimCacheThread =
                new System.Threading.Thread ( new System.Threading.ThreadStart ( AsyncTrimCache ) );
            this.trimCacheThread.IsBackground = true;
            this.trimCacheThread.Start ();
        }

        public ICachingLogDataStore DataStore
        {
            get
            {
                return dataStore;
            }
        }

        public int CacheSizeHint
        {
            get
            {
                return cacheSizeHint;
            }
        }

        public virtual bool IsCached ( int index )
        {
            lock ( this.cache.SyncRoot )
            {
                return this.cache.ContainsKey ( index );
            }
        }
        public virtual void ClearCache ()
        {
            lock ( this.cache.SyncRoot )
            {
                this.cache.Clear ();
                ClearQueue ();
            }
        }
        public virtual LogData Retrieve ( int index )
        {
            lock ( this.cache.SyncRoot )
            {
                // A hit moves the index to the back of the recency list. A miss loads the
                // surrounding window and returns null if the store did not supply this index.
                LogData data = RetrieveFromCache ( index );
                if ( data == null )
                {
                    data = PopulateCache ( index );
                }
                return data;
            }
        }
        private LogData RetrieveFromCache ( int index )
        {
            lock ( this.cache.SyncRoot )
            {
                CacheEntry entry = this.cache[index] as CacheEntry;
                if ( entry == null )
                {
                    return null;
                }
                else
                {
                    RequeueIndex ( index );
                    return entry.Data;
                }
            }
        }
        public virtual void ManualCache ( int index, LogData data )
        {
            lock ( this.cache.SyncRoot )
            {
                // Null data removes the index from both the map and the recency list, so
                // ManualCache also serves as an eviction call.
                if ( data == null )
                {
                    this.cache.Remove ( index );
                    DequeueIndex ( index );
                }
                else
                {
                    CacheEntry entry = this.cache[index] as CacheEntry;
                    if ( entry == null )
                    {
                        this.cache[index] = new CacheEntry ( index, data );
                        EnqueueIndex ( index );

                        TrimCache ();

                    }
                    else
                    {
                        entry.Data = data;
                        RequeueIndex ( index );
                    }
                }
            }
        }

        public virtual bool Cache ( int index )
        {
            lock ( this.cache.SyncRoot )
            {
                int count = CacheRange ( index, 1 );
                return ( count == 1 );
            }
        }

        protected virtual int CacheRangeInternal ( int index, int length, int returnIndex, ref LogData returnData )
        {
            // The store may return fewer entries than requested, or null, which counts as zero
            // cached. This fetch comes before the lock here, but callers such as PopulateCache and
            // Cache already hold it.
            LogData[] range = this.dataStore.RetrieveRange ( index, length, false );
            if ( range == null )
            {
                return 0;
            }
            lock ( this.cache.SyncRoot )
            {
                for ( int i = 0; i < range.Length; i++ )
                {
                    int subIndex = index + i;
                    CacheEntry entry = this.cache[subIndex] as CacheEntry;
                    if ( entry == null )
                    {
                        // A missing index is added at the back of the recency list; a present one
                        // has its data replaced and moves to the back.
                        cache[subIndex] = new CacheEntry ( subIndex, range[i] );
                        EnqueueIndex ( subIndex );
                    }
                    else
                    {
                        entry.Data = range[i];
                        RequeueIndex ( subIndex );
                    }
                    // returnIndex lets PopulateCache get the requested entry from the same fetch;
                    // CacheRange passes -1 because it needs nothing back.
                    if ( subIndex == returnIndex )
                    {
                        returnData = range[i];
                    }
                    // TrimCache only signals the trim thread, so calling it once per entry is
                    // cheap.
                    TrimCache ();
                }
            }
            return range.Length;
        }
        public int CacheRange ( int index, int length )
        {
            LogData returnData = null;
            return CacheRangeInternal ( index, length, -1, ref returnData );
        }

        private LogData PopulateCache ( int index )
        {
            LogData data = null;
            lock ( this.cache.SyncRoot )
            {
                int startIndex = 0;
                int endIndex = 0;

                const int Before = 0;
                const int Acquiring = 1;
                int phase = Before;

                // Example: for index 50 the loop covers 30 to 69. If 30-44 are cached, they move
                // to the back of the recency list. 45 starts a run that closes at the next cached
                // index, say 60, or at 69. Entries 45-60 are then fetched in one call, with entry
                // 50 handed back through data, and scanning resumes at 61.
                for ( int i = Math.Max ( 0, index - LogDataStoreCache.AcquisitionRadius ); i < index + LogDataStoreCache.AcquisitionRadius; i++ )
                {
                    if ( phase == Before )
                    {
                        if ( this.cache[i] == null )
                        {
                            startIndex = i;
                            phase = Acquiring;
                        }
                        else
                        {
                            RequeueIndex ( i );
                        }
                    }
                    else if ( phase == Acquiring )
                    {
                        if ( ( this.cache[i] != null ) || ( i == index + LogDataStoreCache.AcquisitionRadius - 1 ) )
                        {
                            endIndex = i;
                            phase = Before;
                            int length = endIndex - startIndex + 1;
                            int count = CacheRangeInternal ( startIndex, length, index, ref data );
                            // The store returned fewer entries than requested, so the rest of the
                            // window is not tried.
                            if ( count < length )
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return data;
        }

        private void ClearQueue ()
        {
            this.trimQueue.Clear ();
        }

        private void RequeueIndex ( int index )
        {
            // Moves an index to the back of the list, or appends it if absent; an index that is
            // already last stays where it is. IndexOf makes this linear in the list length.
            int i = this.trimQueue.IndexOf ( index );
            const int Limit = 1;
            if ( i >= 0 )
            {
                if ( i < this.trimQueue.Count - Limit )
                {
                    this.trimQueue.RemoveAt ( i );
                    this.trimQueue.Add ( index );
                    return;
                }
            }
            else
            {
                this.trimQueue.Add ( index );
            }
        }

        private void EnqueueIndex ( int index )
        {
            this.trimQueue.Add ( index );
        }

        private void DequeueIndex ( int index )
        {
            this.trimQueue.Remove ( index );
        }

        private void TrimCache ()
        {
            // Don't trim if the cache size hint is not valid.
            if ( cacheSizeHint <= 0 )
                return;

            lock ( this.cache.SyncRoot )
            {
                int count = this.cache.Count;
                // Example: with a hint of 100, trimIndex is count - 100, and the signal fires once
                // count reaches 111, since 11 > 100 / 10.
                int trimIndex = count - this.cacheSizeHint;

                // Only trim when the cache exceeds the desired cache size + 10%, this
                // improves overall performance by amortising the trim operation.
                if ( trimIndex > this.cacheSizeHint / 10 )
                {
                    lock ( this.trimSyncRoot )
                    {
                        // PulseAll wakes the trim thread only if it is waiting. A pulse sent while
                        // the thread is busy is lost, and the five-second timeout in
                        // AsyncTrimCache covers that case.
                        System.Threading.Monitor.PulseAll ( this.trimSyncRoot );
                    }
                }
            }
        }

        private void AsyncTrimCache ()
        {
            while ( true )
            {
                try
                {
                    // Wait for trim pulse.
                    lock ( this.trimSyncRoot )
                    {
                        // Wait returns on a pulse or after 5000 ms, so the check below also runs
                        // periodically. trimSyncRoot is released before the cache lock is taken,
                        // so this thread never holds both locks, while TrimCache takes them in the
                        // opposite order.
                        System.Threading.Monitor.Wait ( this.trimSyncRoot, 5000 );
                    }

                    // See if we need to trim.
                    lock ( this.cache.SyncRoot )
                    {
                        int count = this.cache.Count;
                        int trimIndex = count - this.cacheSizeHint;

                        if ( trimIndex > this.cacheSizeHint / 10 )
                        {
                            // Trim the cache.
                            for ( int i = 0; i < trimIndex; i++ )
                            {
                                int entryIndex = (int)this.trimQueue[i];
                                this.cache.Remove ( entryIndex );
                            }
                            this.trimQueue.RemoveRange ( 0, trimIndex );
                            this.cache.TrimToSize ();
                        }

                        // Garbage collect.
                        System.GC.Collect ();
                    }
                }
                catch ( Exception ex )
                {
                    // Failures are written to the trace listeners and the loop continues. A
                    // ThreadAbortException from Dispose is rethrown by the runtime at the end of
                    // this handler, which ends the thread.
                    System.Diagnostics.Trace.WriteLine ( ex.ToString () );
                    System.Threading.Thread.Sleep ( 0 );
                    // Continue - Don't give up just because one iteration failed.
                }
            }
        }

        public object SyncRoot
        {
            get
            {
                // Exposes the lock that guards every cache operation here, so a caller can make
                // several calls atomic with respect to the trim thread.
                return this.cache.SyncRoot;
            }
        }

        #region IDisposable Members

        public virtual void Dispose ()
        {
            if ( trimCacheThread != null )
            {
                // Abort stops the trim thread wherever it is, including inside Wait; nulling the
                // field makes a second Dispose do nothing.
                this.trimCacheThread.Abort ();
                this.trimCacheThread = null;
            }
        }

        #endregion
    }
}
