/*
 * Bulk-loads profiler records from a buffer file or stream using a pool of worker threads that
 * share one reader. Run opens the source, reads the header, calls Initialize and then starts
 * ThreadCount workers, waiting for all of them. Each worker repeatedly pulls a batch under
 * lock(this), filters it and stamps row IDs under the same lock, then inserts it outside the lock
 * with its own thread-local data. Subclasses supply the item parsing, the batch insert and the
 * duplicate check, and they may override the header read and the per-thread setup and teardown. A
 * worker stops when a pull returns no items, which happens once the shared end-of-file flag is
 * set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Threading;

namespace Brareza.Profiling
{
	/// <summary>
	/// Inserts profiler data in a the fastest way possible using multiple threads.
	/// </summary>
	public abstract class FastInserter
	{
		#region private fields
		/// <summary>
		/// Number of workers Run starts; it can be changed through ThreadCount before Run is
		/// called.
		/// </summary>
		private int threadCount = 20;
		private string sourceFile;
		private BinaryReader sourceReader;
		private ImportBufferProgressCallback callback;
		/// <summary>
		/// The reader that all workers share; it is set by Run after the header has been read, and
		/// reads from it happen only inside PullData's lock.
		/// </summary>
		private BinaryReader activeReader;
		/// <summary>
		/// Once set, this stays true for the rest of the run, so later pulls return nothing and
		/// their workers exit.
		/// </summary>
		private bool endOfFile;
		/// <summary>
		/// Largest number of items one pull adds to a worker's batch; it is also the starting
		/// capacity of each worker's list.
		/// </summary>
		private int bufferSizeHint = 2000;

		/// <summary>
		/// Next row ID to hand out; it starts at 1 and is only advanced inside PreProcessBatch's
		/// lock.
		/// </summary>
		private int nextRowID = 1;
		#endregion

		#region constructors

		public FastInserter( string sourceFile )
		{
			this.sourceFile = sourceFile;
		}

		public FastInserter( BinaryReader sourceReader )
		{
			this.sourceReader = sourceReader;
		}

		#endregion

		#region protected fields

		public string SourceFile
		{
			get
			{
				return sourceFile;
			}
		}

		public BinaryReader SourceReader
		{
			get
			{
				return sourceReader;
			}
		}

		#endregion

		#region public methods

		public IAsyncResult BeginRun( ImportBufferProgressCallback callback )
		{
			RunDelegate del = new RunDelegate( this.Run );

			// The delegate is passed as the async state so that EndRun can cast it back and call
			// EndInvoke, which rethrows any exception raised by Run.
			return del.BeginInvoke( callback, null, del );
		}

		public void EndRun( IAsyncResult asyncResult )
		{
			RunDelegate del = (RunDelegate) asyncResult.AsyncState;

			del.EndInvoke( asyncResult );
		}

		public virtual void Run( ImportBufferProgressCallback callback )
		{
			Thread[] threads = new Thread[ThreadCount];
			BinaryReader reader = null;

			try
			{
				// open buffer file
				if ( sourceReader != null )
				{
					// A reader supplied by the caller is used as is and is not closed in the
					// finally block below.
					reader = sourceReader;
				}
				else
				{
					reader = new BinaryReader( new FileStream( sourceFile, FileMode.Open, FileAccess.Read, FileShare.None ) );
				}

				// The header is read before any worker starts, so the workers' ReadItem calls
				// begin right after it and can use whatever the subclass read from it.
				ReadBufferFileHeader(reader);
				activeReader = reader;

				this.callback = callback;

				// Called once, after the header and the callback are set and before any worker
				// thread exists.
				Initialize();

				// create threads up to and including threadCount
				for ( int i = 0; i < threads.Length; i++ )
				{
					// create the thread and attempts to start it up
					threads[i] = new Thread( new ThreadStart( RunAsync ) );
					// Background threads do not keep the process alive if the caller exits while
					// an import is still running.
					threads[i].IsBackground = true;

					threads[i].Start();
				}

				// wait until all threads have finished
				for ( int i = 0; i < threads.Length; i++ )
				{
					threads[i].Join();

					// Clearing the slot marks the thread as joined; the finally block aborts only
					// threads whose slots are still set, for example when a Join is interrupted.
					threads[i] = null;
				}
			}
			finally
			{
				try
				{
					// there could be a problem... threads could still be alive, let's abort them
					for ( int i = 0; i < threads.Length; i++ )
					{
						if ( threads[i] != null )
						{
							threads[i].Abort();
						}
					}
				}
				catch
				{
				}

				// Only the reader that this method opened from sourceFile is closed; the caller
				// keeps ownership of sourceReader.
				if ( reader != null && reader != sourceReader )
				{
					reader.Close();
				}
			}
		}
		#endregion

		#region virtual methods

		protected abstract void Initialize();


		protected abstract ProfilerData ReadItem( BinaryReader reader );

		protected abstract void InsertBatch( IList data, object threadData );

		protected abstract bool AlreadyInserted( ProcessedData data );

		#endregion

		#region protected properties

		protected ImportBufferProgressCallback Callback
		{
			get
			{
				return callback;
			}
			set
			{
				callback = value;
			}
		}

		/// <summary>
		/// Debug.Assert is compiled only into debug builds, so a release build stores any value
		/// unchecked.
		/// </summary>
		protected int ThreadCount
		{
			get
			{
				return threadCount;
			}
			set
			{
				#region Validation
				// can't be less than 1...
				Debug.Assert( value >= 1, "Value is less than one!", "(value>=1)" );
				#endregion

				threadCount = value;
			}
		}

		#endregion

		#region Thread Methods

		protected virtual object CreateThreadLocalData()
		{
			return null;
		}

		protected virtual void DestroyThreadLocalData( object threadData )
		{
		}

		/// <summary>
		/// Worker loop run by each thread: pull, filter and number, insert, clear, repeat until a
		/// pull yields nothing.
		/// </summary>
		protected virtual void RunAsync()
		{
			object threadData = null;

			try
			{
				threadData = CreateThreadLocalData();

				// One list is reused for every batch of this worker; PullData appends to it, so it
				// has to be empty before each pull.
				ArrayList data = new ArrayList( BufferSizeHint );

				while ( true )
				{
					// pull data
					PullData( data, threadData );

					// An empty pull means the shared reader is exhausted or unreadable, so this
					// worker is done.
					if ( data.Count == 0 )
					{
						return;
					}

					// Filtering can remove every item, and in that case the insert is skipped and
					// the list is already empty for the next pull.
					PreProcessBatch( data, threadData );

					if ( data.Count > 0 )
					{
						InsertBatch( data, threadData );

						data.Clear();
					}
				}
			}
			finally
			{
				// This runs even when the loop throws; threadData is still null if
				// CreateThreadLocalData itself failed.
				DestroyThreadLocalData( threadData );
			}
		}

		#endregion

		#region Pull related

		protected BinaryReader ActiveReader
		{
			get
			{
				return activeReader;
			}
		}

		/// <summary>
		/// Reads items until maxItems have been pulled or ReadItem returns null, and end of stream
		/// counts as null. It returns true only when the end was hit. Example: with a hint of 2000
		/// and 500 items left, it adds 500 items, then the position check fails and it returns true
		/// with itemsPulled at 500.
		/// </summary>
		private bool PullDataInternal( IList data, int maxItems, ref int itemsPulled )
		{
			bool encounteredEnd = false;

			Stream stream = activeReader.BaseStream;
			ProfilerData dataItem = null;

			// read the data
			do
			{
				// if we're not at the end of the stream, let's continue
				if ( stream.Position < stream.Length )
				{
					dataItem = ReadItem( activeReader );
				}
				else
				{
					dataItem = null;
				}

				if ( dataItem == null )
				{
					encounteredEnd = true;
					break;
				}
				else
				{
					data.Add( new ProcessedData( dataItem ) );

					itemsPulled++;
				}
			}
			while ( itemsPulled < maxItems );

			// report position
			if ( callback != null )
			{
				// Progress is reported once per pull as bytes read out of total bytes, not once
				// per item.
				callback( stream.Position, stream.Length );
			}

			return encounteredEnd;
		}

		protected int BufferSizeHint
		{
			get
			{
				return bufferSizeHint;
			}
			set
			{
				#region Validation
				// can't be less than 100
				Debug.Assert( value >= 100, "Value is less than 100!", "(value>=100)" );
				#endregion

				bufferSizeHint = value;
			}
		}


		protected virtual void PullData( IList buffer, object threadData )
		{
			// Checked without the lock as a shortcut; the loop below checks it again under the
			// lock.
			if ( endOfFile )
			{
				return;
			}

			// read the data
			int itemsPulled;

			// The same lock(this) also guards PreProcessBatch, so pulling and row numbering never
			// overlap across workers.
			lock ( this )
			{
				itemsPulled = 0;

				// Repeats until at least one item is pulled or the end is reached. The end is
				// checked again here, as another worker may have reached it while this one waited.
				while(itemsPulled == 0 && !endOfFile)
				{
					// read the data
					endOfFile |= PullDataInternal( buffer, BufferSizeHint, ref itemsPulled );

					// break when out

					if(endOfFile)
						break;
				}
			}
		}

		/// <summary>
		/// The default reads nothing; overrides must leave the reader positioned at the first item.
		/// </summary>
		protected virtual void ReadBufferFileHeader( BinaryReader reader )
		{
		}
		#endregion

		#region Process Methods
		/// <summary>
		/// Row IDs follow the order in which batches reach this lock, which need not match the
		/// order in which they were read from the file.
		/// </summary>
		protected virtual void PreProcessBatch( IList data, object threadData )
		{
			// remove those items that have been inserted
			lock ( this )
			{
				for ( int i = 0; i < data.Count; i++ )
				{
					ProcessedData item = (ProcessedData) data[i];

					item = PreFilter( item, threadData );

					if ( item != null )
					{
						// Example: for a batch [A, B, C] with nextRowID 7, where PreFilter rejects
						// B, A gets 7 and C gets 8, and nextRowID ends at 9.
						item.RowID = nextRowID++;
						data[i] = item;
					}
					else
					{
						// remove entry
						data.RemoveAt( i );
						// After RemoveAt the next item moves down into slot i, so the index steps
						// back to examine it instead of skipping it.
						i--;
					}
				}
			}
		}

		protected int NextRowID
		{
			get
			{
				return nextRowID;
			}
			set
			{
				nextRowID = value;
			}
		}

		/// <summary>
		/// Returning null drops the item; the default drops exactly those that AlreadyInserted
		/// reports.
		/// </summary>
		protected virtual ProcessedData PreFilter( ProcessedData data, object threadData )
		{
			if ( AlreadyInserted( data ) )
			{
				return null;
			}

			return data;
		}

		#endregion

		/// <summary>
		/// Wraps one parsed record together with the row ID it is given in PreProcessBatch; RowID
		/// stays -1 until then.
		/// </summary>
		protected class ProcessedData
		{
			private int rowID;
			private ProfilerData data;

			public ProcessedData( ProfilerData data )
			{
				rowID = -1;
				this.data = data;
			}

			public ProcessedData( int rowID, ProfilerData data )
			{
				this.rowID = rowID;
				this.data = data;
			}

			public int RowID
			{
				get
				{
					return rowID;
				}
				set
				{
					rowID = value;
				}
			}

			public ProfilerData Data
			{
				get
				{
					return data;
				}
			}
		}

		/// <summary>
		/// Signature of Run, used by BeginRun to run it on a thread-pool thread.
		/// </summary>
		private delegate void RunDelegate( ImportBufferProgressCallback callback );
	}
}
