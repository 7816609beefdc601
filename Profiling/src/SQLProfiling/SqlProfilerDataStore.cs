using System;
using System.Collections;
using System.Security.Cryptography;
using System.Text;
using Brareza.Profiling;

namespace Brareza.Profiling.SQLProfiling
{
	/// <summary>
	/// Base store for SQL records. Reads go through the cache unless the caller asks otherwise.
	/// Count is kept here and raised by Insert.
	/// </summary>
	public abstract class SqlProfilerDataStore : ICachingProfilerDataStore, IProfilerDataStore, IDisposable
	{
		private ProfilerDataStoreCache cache;
		private long count = 0;
		private static SHA1 sha1 = SHA1.Create();

		protected ProfilerDataStoreCache Cache
		{
			get { return this.cache; }
			set { this.cache = value; }
		}

		public SqlProfilerData Retrieve(int index)
		{
			return Retrieve(index, true);
		}

		public SqlProfilerData[] RetrieveRange(int index, int length)
		{
			return RetrieveRange(index, length, true);
		}

		protected abstract SqlProfilerData[] RetrieveRangeNoCache(int index, int length);

		protected virtual SqlProfilerData RetrieveNoCache(int index)
		{
			SqlProfilerData[] data = RetrieveRangeNoCache(index, 1);
			if (data == null || data.Length == 0)
				return null;

			return data[0];
		}

		public SqlProfilerData Retrieve(int index, bool useCache)
		{
			if (useCache)
				return (SqlProfilerData)this.cache.Retrieve(index);
			else
				return RetrieveNoCache(index);
		}

		/// <summary>
		/// With the cache, reading stops at the first index that returns null, so the result can be
		/// shorter than length.
		/// </summary>
		public SqlProfilerData[] RetrieveRange(int index, int length, bool useCache)
		{
			if (useCache)
			{
				ArrayList dataList = new ArrayList();
				for (int i = 0; i < length; i++)
				{
					SqlProfilerData data = (SqlProfilerData)this.cache.Retrieve(index + i);
					if (data == null)
						break;

					dataList.Add(data);
				}

				return (SqlProfilerData[])dataList.ToArray(typeof(SqlProfilerData));
			}
			else
			{
				return RetrieveRangeNoCache(index, length);
			}
		}

		public abstract int OperationIDToIndex(Guid operationID);
		public abstract int CountChildren(Guid codeEntryID);
		public abstract int CountChildren(Guid codeEntryID, int depthLimit);
		public abstract SqlProfilerData[] RetrieveChildren(Guid codeEntryID);
		public abstract SqlProfilerData[] RetrieveChildren(Guid codeEntryID, int depthLimit);

		/// <summary>
		/// Uppercase hex of the SHA1 of the UTF-8 text, 40 characters. The shared hash object is
		/// used by one caller at a time.
		/// </summary>
		protected internal static string GetHash(string text)
		{
			byte[] hashBytes;

			lock (sha1)
			{
				hashBytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
			}

			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < hashBytes.Length; i++)
			{
				builder.Append(hashBytes[i].ToString("X2"));
			}

			return builder.ToString();
		}

		public virtual bool IsCached(int index)
		{
			return this.cache.IsCached(index);
		}

		ProfilerData ICachingProfilerDataStore.Retrieve(int index, bool useCache)
		{
			return Retrieve(index, useCache);
		}

		ProfilerData[] ICachingProfilerDataStore.RetrieveRange(int index, int length, bool useCache)
		{
			return RetrieveRange(index, length, useCache);
		}

		public virtual void ClearCache()
		{
			Cache.ClearCache();
		}

		/// <summary>
		/// Only the running count changes here. Derived stores keep the records themselves.
		/// </summary>
		public virtual void Insert(ICollection data)
		{
			count += data.Count;
		}

		ProfilerData IProfilerDataStore.Retrieve(int index)
		{
			return Retrieve(index, true);
		}

		ProfilerData[] IProfilerDataStore.RetrieveRange(int index, int length)
		{
			return RetrieveRange(index, length, true);
		}

		public virtual void Clear()
		{
			SetCount(0);
		}

		public virtual long Count
		{
			get { return count; }
		}

		protected void SetCount(long count)
		{
			this.count = count;
		}

		public virtual void Dispose()
		{
			try
			{
				this.cache.Dispose();
			}
			catch
			{
			}
		}
	}
}
