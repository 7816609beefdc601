/*
 * Keeps log entries in memory in insertion order. A hashtable maps each entry's DataHash to its
 * position in the list, which skips duplicates and gives direct lookup by hash. Every read and
 * write locks the list's SyncRoot, so the list and the map change together. Insert raises
 * DataInserted for each new entry, and the filter, priority and sort properties throw
 * NotSupportedException.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Brareza.Diagnostics.Support;

namespace Brareza.LogViewer
{
	public class MemoryDataStoreLog : ILogDataStore, IDisposable
	{
		ArrayList entries = new ArrayList();
		/// <summary>
		/// Invariant: maps each DataHash to that entry's index in entries, so it must be rebuilt
		/// whenever entries shift.
		/// </summary>
		Hashtable dataHashes = new Hashtable();

		public MemoryDataStoreLog()
		{

		}

		public virtual void Insert( ICollection data )
		{
			lock( entries.SyncRoot )
			{
				foreach( LogData entry in data )
				{
					// A duplicate inside the same batch is dropped as well, because each hash is
					// recorded before the next entry is checked. DataInserted fires while the lock
					// is still held.
					if( !dataHashes.Contains( entry.DataHash ) )
					{
						entries.Add( entry );
						int index = entries.Count - 1;
						dataHashes[entry.DataHash] = index;

						OnDataInserted( entry );
					}
				}
			}
		}

		public virtual LogData Retrieve( int index )
		{
			lock( entries.SyncRoot )
			{
				if( index < 0 || index >= entries.Count )
				{
					return null;
				}

				return (LogData)entries[index];
			}
		}

		public virtual LogData[] RetrieveRange( int index, int length )
		{
			lock( entries.SyncRoot )
			{
				if( index < 0 || index >= entries.Count )
				{
					return new LogData[0];
				}

				// Clamps the range to the entries that exist. With 10 entries, index 8 and length
				// 5 give 2 results, and a negative length gives an empty array through Math.Max.
				length = Math.Min( entries.Count - index, length );
				LogData[] results = new LogData[Math.Max( length, 0 )];
				for( int c = 0; c < results.Length; c++ )
				{
					results[c] = (LogData)entries[index + c];
				}

				return results;
			}
		}

		public virtual int DataHashToIndex( string dataHash )
		{
			lock( entries.SyncRoot )
			{
				// An unknown hash returns null from the Hashtable and is reported as -1.
				object index = dataHashes[dataHash];
				if( index == null )
				{
					return -1;
				}

				return (int)index;
			}
		}

		public virtual void Clear()
		{
			lock( entries.SyncRoot )
			{
				entries.Clear();
				dataHashes.Clear();

				try
				{
					CollectionSupport.Rehash( dataHashes );
				}
				catch
				{
				}
			}
		}

		public virtual int RemoveRange( int index, int length )
		{
			lock( entries.SyncRoot )
			{
				// A negative start trims the range: index -2 with length 5 becomes index 0 with
				// length 3.
				if( index < 0 )
				{
					length += index;
					index = 0;
				}

				if( index + length > entries.Count )
				{
					length = entries.Count - index;
				}

				if( length <= 0 )
				{
					return 0;
				}

				entries.RemoveRange( index, length );
				// Removing entries shifts later ones down, so the whole map is rebuilt from the
				// remaining list. The removed hashes disappear and can be inserted again.
				dataHashes.Clear();
				for( int c = 0; c < entries.Count; c++ )
				{
					LogData entry = (LogData)entries[c];
					dataHashes[entry.DataHash] = c;
				}

				return length;
			}
		}

		public virtual long Count
		{
			get
			{
				lock( entries.SyncRoot )
				{
					return entries.Count;
				}
			}
		}

		#region ILogDataStore Members

		public virtual LogFilter[] Filters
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

		public virtual PriorityFilter PriorityFilter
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

		public event DataInsertedEventHandler DataInserted;
		protected virtual void OnDataInserted( LogData data )
		{
			try
			{
				// A handler exception is only traced, so Insert carries on with the remaining
				// entries.
				if( this.DataInserted != null )
				{
					this.DataInserted( this, data );
				}
			}
			catch( Exception e )
			{
				Trace.WriteLine( e.ToString() );
			}
		}

		#endregion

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

		public virtual void Dispose()
		{
		}
	}
}
