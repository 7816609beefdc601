/*
 * Presents a filtered, sorted view over another log store. A background thread reads raw rows in
 * batches and drops those the priority and text filters reject. Each row it keeps goes into a
 * sorted list that maps view position to raw index, plus an array that maps raw index back to its
 * sort key. Retrieve, Count and the map methods read these structures under syncRoot while the
 * thread fills them, so the view grows gradually after every change. Changing the filters, sort
 * type, sort order or transform switch bumps a version number, which makes the thread clear both
 * mappings and restart from raw row zero.
 */
using System;
using System.Diagnostics;
using System.Collections;

namespace Brareza.LogViewer
{
	public class LogDataStoreTransform : ILogDataStore, IDisposable
	{

		/// <summary>
		/// Orders LogData keys for the sorted list: first by the field SortType selects, then by
		/// tick count, then by raw position in a MemoryDataStoreLog, then by DataHash. The whole
		/// result is negated for descending order. Zero survives only when the DataHash values are
		/// equal, which keeps distinct rows from overwriting each other in the SortedList.
		/// </summary>
		private class SortKeyComparer : IComparer
		{
			/// <summary>
			/// ResetMappings copies these settings from the transform while it clears the sorted
			/// list, since changing the order of a non-empty SortedList would break its binary
			/// searches.
			/// </summary>
			public LogSortType SortType;
			LogDataStoreTransform transform;
			public LogSortOrder SortOrder = LogSortOrder.Descending;
			private CaseInsensitiveComparer stringComparer = CaseInsensitiveComparer.Default;

			public SortKeyComparer(LogDataStoreTransform transform)
			{
				this.transform = transform;
			}

			public int Compare(object x, object y)
			{
				LogData dx = (LogData)x;
				LogData dy = (LogData)y;

				int result = 0;
				switch (SortType)
				{
					case LogSortType.Date:
						if (dx.Date < dy.Date)
							result = -1;
						else if (dx.Date > dy.Date)
							result = 1;
						break;
					case LogSortType.Description:
						result = stringComparer.Compare(dx.Description, dy.Description);
						break;
					case LogSortType.Process:
						result = stringComparer.Compare(dx.ProcessName, dy.ProcessName);
						break;
					case LogSortType.Source:
						result = stringComparer.Compare(dx.Source, dy.Source);
						break;
					case LogSortType.Tid:
						// Thread IDs compare by difference: 7 minus 9 gives -2, so thread 7 sorts
						// before thread 9 in ascending order.
						result = dx.ThreadID - dy.ThreadID;
						break;
				}

				//  If the result is zero, attempt sorting by tick count.
				if (result == 0)
				{
					if (dx.TickCount < dy.TickCount)
						result = -1;
					else if (dx.TickCount > dy.TickCount)
						result = 1;
				}

				// optimization hack for MemoryDataStoreLog only
				if (result == 0 && transform.dataStore is MemoryDataStoreLog)
				{
					// Ties fall back to each row's position in the memory store. If
					// DataHashToIndex returns a negative value for either row, the tie is left for
					// the hash comparison below.
					MemoryDataStoreLog mod = (MemoryDataStoreLog)transform.dataStore;
					int dxindex = mod.DataHashToIndex(dx.DataHash);
					int dyindex = mod.DataHashToIndex(dy.DataHash);
					if (dxindex >= 0 && dyindex >= 0)
					{
						if (dxindex < dyindex)
							result = -1;
						else if (dxindex > dyindex)
							result = 1;
					}

				}
				//  If the result is still zero, which is very unlikely,
				//  fallback using hashcode of the entry.
				if (result == 0)
				{
					result = dx.DataHash.CompareTo(dy.DataHash);
				}
				// Descending flips every sign. With equal dates and tick counts 10 and 12, the
				// ascending result is -1, so descending returns 1 and puts the later row first.
				if (SortOrder == LogSortOrder.Descending)
					return -result;
				else
					return result;
			}
		}

		const int MaxRows = 50000;
		/// <summary>
		/// The wrapped store; every raw index in this class refers to its rows.
		/// </summary>
		ILogDataStore dataStore;
		/// <summary>
		/// Keys are the LogData rows themselves (see CreateSortKey) and values are their raw
		/// indexes. Position order in this list is the view order.
		/// </summary>
		SortedList sortedEntries;
		SortKeyComparer sortKeyComparer;
		System.Threading.Thread filteringThread;
		/// <summary>
		/// Indexed by raw row and holds that row's sort key, or null when the row was rejected or
		/// not reached yet.
		/// </summary>
		ArrayList reverseMapping = new ArrayList();
		/// <summary>
		/// Guards sortedEntries, reverseMapping, count and filterVersion. When both locks are
		/// needed, filterThreadSyncRoot is taken first, both in NotifyFilterChanged and in the
		/// filter thread.
		/// </summary>
		object syncRoot = new object();
		object filterThreadSyncRoot = new object();
		bool isFiltered;
		/// <summary>
		/// Bumped on each settings change; when the filter thread sees a new value it restarts from
		/// row zero.
		/// </summary>
		volatile int filterVersion;

		volatile PriorityFilter priorityFilter = PriorityFilter.All;
		volatile bool applyTransform;
		volatile bool applyTransformInternal;
		/// <summary>
		/// Rows accepted into the mappings so far, which is the view's Count while the transform is
		/// on.
		/// </summary>
		long count = 0;
		volatile LogSortOrder sortOrder = LogSortOrder.Descending;
		volatile LogFilter[] filters;




		/// <summary>
		/// Subscribes to the store's inserts and starts the filter thread before switching the
		/// transform on. Because applyTransform starts false, the setter runs NotifyFilterChanged,
		/// which enables filtering and wakes the waiting thread.
		/// </summary>
		public LogDataStoreTransform(ILogDataStore dataStore)
		{
			this.dataStore = dataStore;
			this.dataStore.DataInserted += new DataInsertedEventHandler(DataInsertedHandler);
			sortKeyComparer = new SortKeyComparer(this);
			sortedEntries = new SortedList(sortKeyComparer);
			CreateFilteringThread();
			this.ApplyTransform = true;
		}


		~LogDataStoreTransform()
		{
			this.Dispose();
		}


		public ILogDataStore DataStore
		{
			get
			{
				return dataStore;
			}
		}



		/// <summary>
		/// Translates a view position into a raw store index through the sorted list; positions the
		/// thread has not filled yet give -1.
		/// </summary>
		public int ForwardMap(int index)
		{
			if (!applyTransformInternal)
				return index;

			int result = -1;
			lock (syncRoot)
			{
				if ((index >= 0) && (index < sortedEntries.Count))
					result = (int)sortedEntries.GetByIndex(index);
				else
					result = -1;
			}
			return result;
		}


		/// <summary>
		/// Translates a raw index into a view position by looking up the row's stored key and
		/// binary-searching it in the sorted list. A result of -1 means the row was rejected, is
		/// not processed yet, or is out of range.
		/// </summary>
		public int ReverseMap(int index)
		{
			if (!applyTransformInternal)
				return index;

			int result = -1;
			lock (syncRoot)
			{
				if ((index >= 0) && (index < reverseMapping.Count))
				{
					object sortKey = reverseMapping[index];
					if (sortKey == null)
						result = -1;
					else
						result = sortedEntries.IndexOfKey(sortKey);
				}
				else
				{
					result = -1;
				}
			}
			return result;
		}


		protected object SyncRoot
		{
			get
			{
				return syncRoot;
			}
		}




		private void CreateFilteringThread()
		{
			filteringThread = new System.Threading.Thread(new System.Threading.ThreadStart(FilterThreadRun));
			filteringThread.IsBackground = true;
			filteringThread.Start();
		}


		protected void EnableFiltering()
		{
			lock (filterThreadSyncRoot)
			{
				isFiltered = true;
				System.Threading.Monitor.PulseAll(filterThreadSyncRoot);
			}
		}


		protected void DisableFiltering()
		{
			lock (filterThreadSyncRoot)
			{
				isFiltered = false;
				System.Threading.Monitor.PulseAll(filterThreadSyncRoot);
			}
		}


		protected void NotifyFilterThread()
		{
			lock (filterThreadSyncRoot)
			{
				System.Threading.Monitor.PulseAll(filterThreadSyncRoot);
			}
		}


		/// <summary>
		/// Returns true when the row must be left out. PriorityFilter.None drops every row, All
		/// skips the priority test, and any other value drops rows whose Priority shares no bit
		/// with it. Every text filter must then pass: an Exclude filter drops matching rows, and an
		/// IncludeMatching filter drops rows that lack its text.
		/// </summary>
		protected virtual bool ApplyFilter(LogData data)
		{
			if (priorityFilter == PriorityFilter.None)
				return true;

			if (priorityFilter != PriorityFilter.All)
			{
				if ((data.Priority & ((int)priorityFilter)) == 0)
					return true;
			}

			if (filters != null  &&  filters.Length > 0)
			{
				foreach (LogFilter filter in filters)
				{
					string filterText = filter.Text;
					bool matches = false;
					matches = data.ContainsString(filterText);
					if ( filter.Mode == FilterMode.Exclude && matches )
						return true;
					else if ( filter.Mode == FilterMode.IncludeMatching && !matches )
						return true;
				}
			}

			//  OK, this data row should be included into the result set,
			//  because it passed all filters.
			return false;
		}


		protected virtual void NotifyFilterChanged()
		{
			// Setting the effective switch pulses the thread. The version bump afterwards takes
			// both locks in the same order the thread does.
			ApplyTransformInternal = GetApplyTransformInternal();
			lock (filterThreadSyncRoot)
			{
				lock (syncRoot)
				{
					this.filterVersion++;
				}
			}
		}


		/// <summary>
		/// Empties both mappings and copies the current sort settings into the comparer in one
		/// locked step, so readers never see a half-reset view.
		/// </summary>
		private void ResetMappings()
		{
			lock (syncRoot)
			{
				this.reverseMapping.Clear();
				this.sortedEntries.Clear();
				this.sortKeyComparer.SortType = this.sortType;
				this.sortKeyComparer.SortOrder = this.sortOrder;
				this.count = 0;
			}
		}


		/// <summary>
		/// The outer loop resets the mappings, then blocks until filtering is enabled. The inner
		/// loop polls every 500 ms or on a pulse, and filters one batch whenever the raw count, the
		/// version or the accepted count has moved.
		/// </summary>
		private void FilterThreadRun()
		{
			while (true)
			{
				try
				{
					this.ResetMappings();

					//  Wait until we are awaken
					lock (filterThreadSyncRoot)
					{
						while (!isFiltered)
							System.Threading.Monitor.Wait(filterThreadSyncRoot);
					}

					// Progress carried between passes: raw rows consumed, the accepted count after
					// the last batch, and the version that batch used. Starting at -1 forces a
					// first full pass.
					int rawFilteredOffset = 0;
					int lastFilteredCount = 0;
					int lastFilterVersion = -1;
					int currentFilterOffset;
					int currentFilterLength;
					int currentFilterVersion;
					int currentRawCount;
					int currentFilteredCount;
					while (isFiltered)
					{
						//  sleep until we detect changes in the output or need to filter
						lock (filterThreadSyncRoot)
						{
							while (true)
							{
								lock (syncRoot)
								{
									currentFilterVersion = this.filterVersion;
									currentFilteredCount = (int)count;
								}
								currentRawCount = (int)dataStore.Count;
								// A Clear changes the visible count: rows loaded again after it,
								// as many as before, leave the raw count where it was.
								if ((rawFilteredOffset == currentRawCount) &&
									(lastFilterVersion == currentFilterVersion) &&
									(lastFilteredCount == currentFilteredCount) &&
									isFiltered)
								{
									System.Threading.Monitor.Wait(filterThreadSyncRoot, 500);
								}
								else
									break;
							}
						}

						if (!isFiltered)
							break;

						lock (syncRoot)
							currentFilteredCount = (int)count;

						// A new version, an accepted count changed outside this thread (as
						// ResetMappings in Clear does), or a raw store smaller than the consumed
						// offset all mean the current mappings are stale.
						if ((lastFilteredCount != currentFilteredCount)
							|| (lastFilterVersion != currentFilterVersion)
							|| (rawFilteredOffset > currentRawCount))
						{
							//  Reset everything and filter from the beginning
							this.ResetMappings();
							currentFilterOffset = 0;
							currentFilterLength = currentRawCount;
						}
						else
						{
							//  Filter remainder
							currentFilterOffset = rawFilteredOffset;
							currentFilterLength = currentRawCount - rawFilteredOffset;
						}

						// Each batch is capped at 2000 rows, so settings changes are seen between
						// batches. With 4500 raw rows on a fresh pass, the thread filters rows
						// 0–2000, then 2000–4000, then 4000–4500.
						currentFilterLength = Math.Min(currentFilterLength, 2000);
						this.FilterRange(currentFilterOffset, currentFilterLength);
						lastFilterVersion = currentFilterVersion;
						rawFilteredOffset = currentFilterOffset + currentFilterLength;
						lock (syncRoot) lastFilteredCount = (int)count;
					}
				}
				catch (Exception ex)
				{
					// Any exception, including a third DataException from FilterRange, is traced.
					// After a one-second pause, the outer loop resets the mappings and filters
					// from the start.
					Trace.WriteLine(ex.ToString());
					System.Threading.Thread.Sleep(1000);
				}
			}
		}


		/// <summary>
		/// Reads raw rows one at a time and adds each row that ApplyFilter keeps. A read that
		/// throws DataException is retried, up to three attempts in all, and a null row ends the
		/// range early.
		/// </summary>
		protected virtual void FilterRange(int offset, int length)
		{
			for (int o = offset; o < offset + length; o++)
			{

				LogData data = null;
				for (int i = 0; i < 3; i++)
				{
					try
					{
						data = dataStore.Retrieve(o);
					}
					catch (System.Data.DataException)
					{
						// correctly handle up to two deadlock victim situations
						if (i >= 2)
							throw;
						
						// no delay before retrying, we are on a background thread anyway
						continue;
					}
					break;
				}

				if (data == null)
					return;

				if (!ApplyFilter(data))
					AddToMappings(o, data);
			}
		}


		/// <summary>
		/// Records a kept row in both directions under syncRoot. reverseMapping is padded with
		/// nulls up to rawIndex, so rows skipped earlier keep null slots.
		/// </summary>
		protected void AddToMappings(int rawIndex, LogData data)
		{
			object sortKey;
			lock (syncRoot)
			{
				sortKey = CreateSortKey(data);

				sortedEntries[sortKey] = rawIndex;

				while (rawIndex >= this.reverseMapping.Count)
					this.reverseMapping.Add(null);
				this.reverseMapping[rawIndex] = sortKey;

				this.count++;
			}
		}


		private object CreateSortKey(LogData data)
		{
			return data;
		}


		public virtual bool ApplyTransform
		{
			get
			{
				return applyTransform;
			}
			set
			{
				if (applyTransform == value)
					return;
				applyTransform = value;
				NotifyFilterChanged();
			}
		}


		protected virtual bool GetApplyTransformInternal()
		{
			return applyTransform;
		}


		/// <summary>
		/// The effective switch that the mapping methods read; setting it enables or disables the
		/// filter thread. Subclasses can make it differ from ApplyTransform by overriding
		/// GetApplyTransformInternal.
		/// </summary>
		protected bool ApplyTransformInternal
		{
			get
			{
				return applyTransformInternal;
			}
			set
			{
				applyTransformInternal = value;
				if (value)
					EnableFiltering();
				else
					DisableFiltering();
			}
		}

		/// <summary>
		/// The data might be inserted into the result list if it matches the filter.
		/// </summary>
		/// <param name="data"></param>
		public virtual void Insert(ICollection data)
		{
			this.dataStore.Insert(data);
			// The pulse lets the filter thread pick up new raw rows without waiting out its 500 ms
			// poll.
			this.NotifyFilterThread();
		}


		/// <summary>
		/// Retrieves the entry at the given position of the result list.
		/// </summary>
		/// <param name="index"></param>
		public virtual LogData Retrieve(int index)
		{
			if (applyTransformInternal)
			{
				index = ForwardMap(index);
				if (index < 0)
					return null;
			}
			return dataStore.Retrieve(index);
		}


		public virtual LogData[] RetrieveRange(int index, int length)
		{
			// With the transform on, positions the thread has not filled yet yield null and are
			// skipped, so the array can be shorter than length.
			if (applyTransformInternal)
			{
				ArrayList results = new ArrayList();
				for (int i = index; i < index + length; i++)
				{
					LogData logData = Retrieve(i);
					if (logData != null)
						results.Add(logData);
				}
				return (LogData[])results.ToArray(typeof(LogData));
			}
			return dataStore.RetrieveRange(index, length);
		}


		/// <summary>
		/// Clears log.
		/// </summary>
		public virtual void Clear()
		{
			// Holding syncRoot across both steps keeps readers from seeing mappings that point
			// into the cleared store. The filter thread later finds its progress out of step and
			// starts over.
			lock (syncRoot)
			{
				this.ResetMappings();
				dataStore.Clear();
			}
		}


		/// <summary>
		/// Returns count of elemts.
		/// </summary>
		public virtual long Count
		{
			get
			{
				// While filtering, this is the count of rows accepted so far, which can lag behind
				// the raw store.
				if (applyTransformInternal)
				{
					lock (syncRoot)
					{
						return this.count;
					}
				}
				else
				{
					return dataStore.Count;
				}
			}
		}


		public virtual int DataHashToIndex(string dataHash)
		{
			// Maps the hash to a raw index in the wrapped store, then to a view position; the
			// result is -1 when the row is not in the view.
			return ReverseMap(dataStore.DataHashToIndex(dataHash));
		}


		public virtual LogFilter[] Filters
		{
			get
			{
				return filters;
			}
			set
			{
				filters = value;
				NotifyFilterChanged();
			}
		}


		public virtual PriorityFilter PriorityFilter
		{
			get
			{
				return priorityFilter;
			}
			set
			{
				if (priorityFilter == value)
					return;
				priorityFilter = value;
				NotifyFilterChanged();
			}
		}


		event DataInsertedEventHandler dataInserted;
		public event DataInsertedEventHandler DataInserted
		{
			// The Synchronized accessors lock on this instance while the handler list changes.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				dataInserted += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				dataInserted -= value;
			}
		}


		/// <summary>
		/// This event is fired when a data is inserted into the log.
		/// </summary>
		/// <param name="data">data that was inserted</param>
		protected virtual void OnDataInserted(LogData data)
		{
			// Exceptions thrown by subscribers are traced rather than passed back into the store's
			// raising code.
			try
			{
				if (dataInserted != null)
					dataInserted(this, data);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}


		// This method is executed when one of the subscribed elements fire DataInserted event.
		private void DataInsertedHandler(ILogDataStore sender, LogData data)
		{
			// Raises the wrapped store's insert notification again, with this transform as the
			// sender.
			this.OnDataInserted(data);
		}


		/// <summary>
		/// Stops the filter thread, waiting at most 500 ms, then disposes the wrapped store.
		/// Failures in either step are ignored, and the finalizer also calls this method.
		/// </summary>
		public virtual void Dispose()
		{
			try
			{
				filteringThread.Abort();
				filteringThread.Join(500);
				filteringThread = null;
			}
			catch
			{
			}
			try
			{
				dataStore.Dispose();
			}
			catch
			{
			}
		}


		/// <summary>
		/// Changing the sort field makes the filter thread clear and rebuild the view, because the
		/// comparer takes new settings only during a reset.
		/// </summary>
		public LogSortType SortType
		{
			get
			{
				return sortType;
			}
			set
			{
				if (sortType == value)
					return;
				sortType = value;
				NotifyFilterChanged();
			}
		}


		public LogSortOrder SortOrder
		{
			get
			{
				return sortOrder;
			}
			set
			{
				if (sortOrder == value)
					return;
				sortOrder = value;
				NotifyFilterChanged();
			}
		}


		volatile LogSortType sortType;


		public virtual void Retransform()
		{
			// Forces the filter thread to clear and rebuild the view with the current settings.
			NotifyFilterChanged();
		}
	}
}
