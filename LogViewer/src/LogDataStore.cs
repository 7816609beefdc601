/*
 * Abstract log store that serves rows by index, either through a cache that subclasses assign or
 * straight from the subclass's uncached range read. Changing the filters or the priority filter
 * clears the cache, so cached rows always match the current selection. The row count is kept here:
 * Insert adds to it and Clear resets it.
 */
using System;
using System.Collections;

namespace Brareza.LogViewer
{
	public abstract class LogDataStore : ICachingLogDataStore, ILogDataStore, IDisposable
	{
		LogDataStoreCache cache;
		LogFilter[] filters;
		private PriorityFilter priorityFilter = PriorityFilter.All;

		/// <summary>
		/// Subclasses supply the uncached read; it may return fewer rows than asked for, or null or
		/// an empty array when there is nothing at the index.
		/// </summary>
		protected abstract LogData[] RetrieveRangeNoCache(int index, int length);

		public LogDataStore()
		{
		}

		#region ICachingLogDataStore Members

		protected LogDataStoreCache Cache
		{
			get { return this.cache; }
			set { this.cache = value; }
		}

		public LogFilter[] Filters
		{
			get { return this.filters; }
			set { SetFilters(value); }
		}

		public PriorityFilter PriorityFilter
		{
			get { return this.priorityFilter; }
			set { SetPriorityFilter( value ); }
		}

		protected virtual void SetFilters(LogFilter[] filters)
		{
			// A null or empty array is stored as null, so "no filters" has one form.
			if (filters != null && filters.Length > 0)
			{
				this.filters = filters;
			}
			else
			{
				this.filters = null;
			}
			// Cached rows were chosen under the old filters, so they are dropped.
			ClearCache();
		}

		protected virtual void SetPriorityFilter(PriorityFilter priorityFilter)
		{
			this.priorityFilter = priorityFilter;
			ClearCache();
		}

		public LogData Retrieve(int index)
		{
			return Retrieve(index, true);
		}

		public LogData[] RetrieveRange(int index, int length)
		{
			return RetrieveRange(index, length, true);
		}

		protected virtual LogData RetrieveNoCache(int index)
		{
			LogData[] data = RetrieveRangeNoCache(index, 1);
			// A single-row read is a range of one, and a null or empty result becomes null.
			if (data == null || data.Length == 0)
				return null;
			return data[0];
		}

		public LogData Retrieve(int index, bool useCache)
		{
			if (useCache)
			{
				return cache.Retrieve(index);
			}
			else
				return RetrieveNoCache(index);
		}

		public LogData[] RetrieveRange(int index, int length, bool useCache)
		{
			if (useCache)
			{
				ArrayList list = new ArrayList();
				for (int i=0; i < length; i++)
				{

					LogData row = cache.Retrieve(index + i);
					// Reading stops at the first missing row, so the result can be short: index 10
					// and length 5 with row 12 missing returns rows 10 and 11.
					if (row == null)
						break;
					list.Add(row);
				}

				return (LogData[]) list.ToArray(typeof(LogData));
			}
			else
				return RetrieveRangeNoCache(index, length);
		}

		public virtual bool IsCached(int index)
		{
			return cache.IsCached(index);
		}

		#endregion

		#region ICachingLogDataStore Members

		LogData ICachingLogDataStore.Retrieve(int index, bool useCache)
		{
			return Retrieve(index, useCache);
		}

		LogData[] ICachingLogDataStore.RetrieveRange(int index, int length, bool useCache)
		{
			return RetrieveRange(index, length, useCache);
		}

		#endregion

		#region ILogDataStore Members

		public virtual void ClearCache()
		{
			cache.ClearCache();
		}

		private long count;

		public virtual void Insert(ICollection data)
		{
			// Only the count changes here; subclasses override this to store the rows.
			count += data.Count;
		}

		LogData ILogDataStore.Retrieve(int index)
		{
			return Retrieve(index, true);
		}

		LogData[] ILogDataStore.RetrieveRange(int index, int length)
		{
			return RetrieveRange(index, length, true);
		}

		public virtual int DataHashToIndex(string dataHash)
		{
			throw new NotSupportedException();
		}

		public virtual void Clear()
		{
			SetCount(0);
			// The cache is cleared only when one has been assigned.
			if (cache != null)
				ClearCache();
		}

		public virtual long Count
		{
			get
			{
				return count;
			}
		}

		public event DataInsertedEventHandler DataInserted;

		public LogSortType SortType
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public LogSortOrder SortOrder
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		#endregion

		protected virtual void OnDataInserted(LogData data)
		{
			try
			{
				if (DataInserted != null)
					DataInserted(this, data);
			}
			catch (Exception error)
			{
				// Handler exceptions are traced and not rethrown, so a failing subscriber does not
				// stop the caller.
				System.Diagnostics.Trace.WriteLine(error.ToString());
			}
		}

		protected void SetCount(long count)
		{
			this.count = count;
		}

		#region IDisposable
		public virtual void Dispose()
		{
			try
			{
				// Exceptions from disposing the cache are swallowed.
				cache.Dispose();
			}
			catch{}
		}
		#endregion
	}
}
