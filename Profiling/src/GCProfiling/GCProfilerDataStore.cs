/*
 * Implements the shared part of a caching data store for GC profiler data: indexed reads go either
 * through a ProfilerDataStoreCache or straight to the abstract RetrieveRangeNoCache of a derived
 * store. The cache is set only through the protected Cache property, so a derived class must
 * assign it before any cached read, IsCached or ClearCache. The record count is kept here, raised
 * by Insert and reset by Clear, and static helpers give upper-case hex SHA-1 hashes.
 */
using System;
using System.Collections;
using System.Data;
using Brareza.Profiling;
using System.Security.Cryptography;
using System.Text;

namespace Brareza.Profiling.GCProfiling
{
	public abstract class GCProfilerDataStore : ICachingProfilerDataStore
	{
		private ProfilerDataStoreCache cache;
		private long count = 0;
		/// <summary>
		/// One SHA1 instance is shared by all stores; hash objects are not safe for concurrent use,
		/// so every use locks on it.
		/// </summary>
		private static SHA1 sha1 = SHA1.Create();

		
		public GCProfilerDataStore()
		{
		}


		protected ProfilerDataStoreCache Cache
		{
			get { return this.cache; }
			set { this.cache = value; }
		}

		public GCProfilerData Retrieve( int index )
		{
			return Retrieve(index, true);
		}
		
		public GCProfilerData[] RetrieveRange( int index, int length )
		{
			return RetrieveRange(index, length, true);
		}

		public abstract GCProfilerData Retrieve( Guid messageID );

		protected abstract GCProfilerData[] RetrieveRangeNoCache( int index, int length );

		/// <summary>
		/// Reads a range of one; a null or empty result gives null.
		/// </summary>
		protected virtual GCProfilerData RetrieveNoCache( int index )
		{
			GCProfilerData[] dataArray = RetrieveRangeNoCache(index, 1);
			if (dataArray == null || dataArray.Length == 0)
				return null;
			else
				return dataArray[0];
		}

		public GCProfilerData Retrieve(int index, bool useCache)
		{
			if (useCache)
				return (GCProfilerData) cache.Retrieve(index);
			else
				return RetrieveNoCache(index);
		}

		/// <summary>
		/// With the cache, reads index, index+1, and so on, and stops at the first null, so the
		/// result may be shorter than length. For example, with index 10 and length 5, if index 12
		/// comes back null only items 10 and 11 are returned.
		/// </summary>
		public GCProfilerData[] RetrieveRange(int index, int length, bool useCache)
		{
			if (useCache)
			{
				// Depends on the cache to retrieve over the range
				ArrayList dataArray = new ArrayList();
				for (int i = 0; i < length; i++)
				{
					GCProfilerData data = (GCProfilerData) cache.Retrieve(index + i);
					if (data == null)
						break;

					dataArray.Add(data);
				}

				return (GCProfilerData[]) dataArray.ToArray(typeof(GCProfilerData));
			}
			else
			{
				return RetrieveRangeNoCache(index, length);
			}
		}

		protected internal static string GetHash(string text)
		{
			byte[] bytes, hashBytes;
			string hash;

			lock (sha1)
			{
				bytes = Encoding.UTF8.GetBytes(text);
				hashBytes = sha1.ComputeHash(bytes);
				hash = ToHexString(hashBytes);
			}

			return hash;
		}

		protected internal static string GetHash(byte[] bytes)
		{
			byte[] hashBytes;
			string hash;

			lock (sha1)
			{
				hashBytes = sha1.ComputeHash(bytes);
				hash = ToHexString(hashBytes);
			}

			return hash;
		}

		/// <summary>
		/// Two upper-case hex digits per byte, so a 20-byte SHA-1 hash becomes 40 characters; byte
		/// 10 gives "0A".
		/// </summary>
		protected internal static string ToHexString(byte[] data)
		{
			StringBuilder sb = new StringBuilder();

			for (int x = 0; x < data.Length; ++x)
			{
				sb.Append(data[x].ToString("X2"));
			}

			return sb.ToString();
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
			this.Cache.ClearCache();
		}

		/// <summary>
		/// Only adds data.Count to the record count.
		/// </summary>
		public virtual void Insert(ICollection data)
		{
			count += data.Count;
		}

		/// <summary>
		/// Reads through the interface always use the cache.
		/// </summary>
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
			get { return this.count; }
		}

		protected void SetCount(long count)
		{
			this.count = count;
		}


		/// <summary>
		/// Any exception from disposing the cache, including a cache that was never set, is
		/// swallowed.
		/// </summary>
		public virtual void Dispose()
		{
			try
			{
				cache.Dispose();
			}
			catch
			{
			}
		}
	}
}
