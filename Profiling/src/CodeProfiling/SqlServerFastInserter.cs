/*
 * Reads a profiler buffer file of code events and writes them to SQL Server. Start and stop events
 * are paired by ProfilerId into combined events, which can be filtered by duration. Each worker
 * thread gets its own connection and prepared commands from CreateThreadLocalData, which
 * InsertBatch reuses for every batch. Trace rows and their duration rows are committed in one
 * transaction. New stack traces are committed afterwards in a second transaction, with their
 * hashes tracked in a table shared by all threads. Run holds the data store's write connection
 * lock for the whole import.
 */
using Brareza.Profiling;
using Brareza.Profiling.Support;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// This class provides access methods for fast insertion of log data into a SQL Server database.
	/// </summary>
	public class SqlServerFastInserter : FastInserter
	{
		/// <summary>
		/// The IF NOT EXISTS guard on EntryID makes inserting an already stored entry a no-op, so
		/// repeating a batch does not add a second trace row.
		/// </summary>
		const string InsertCodeTrace = @"IF NOT EXISTS( SELECT 1 FROM Prf_CodeTrace WHERE EntryID=@EntryID ) INSERT INTO Prf_CodeTrace (RowID, EntryID, MethodName, StartTime, StackTraceHash, Category, SubCategory, AppDomainName, ThreadID, UserName, ProcessName, Parameters, CallDepth, ParentEntryID, StartTimeTicks) VALUES (@RowID, @EntryID, @MethodName, @StartTime, @StackTraceHash, @Category, @SubCategory, @AppDomainName, @ThreadID, @UserName, @ProcessName, @Parameters, @CallDepth, @ParentEntryID, @StartTimeTicks)";
		/// <summary>
		/// Each stack trace text is stored once per hash; trace rows refer to it only through
		/// StackTraceHash.
		/// </summary>
		const string InsertCodeTraceStack = @"IF NOT EXISTS( SELECT 1 FROM Prf_CodeStackTraces WHERE Hash=@StackTraceHash ) INSERT INTO Prf_CodeStackTraces (Hash, StackTrace) VALUES (@StackTraceHash, @StackTrace)";
		/// <summary>
		/// A duration row is written only if none exists for the same EntryID and SubOperation, and
		/// only if its parent trace row exists. The parent is inserted earlier in the same
		/// transaction, so it is visible here.
		/// </summary>
		const string InsertDurationTrace = @"IF NOT EXISTS( SELECT 1 FROM Prf_CodeDurationTrace WHERE EntryID=@EntryID AND SubOperation=@SubOperation ) AND EXISTS( SELECT 1 FROM Prf_CodeTrace WHERE EntryID=@EntryID ) INSERT INTO Prf_CodeDurationTrace (EntryID, SubOperation, Duration,SubOperationCount) VALUES (@EntryID, @SubOperation, @Duration,@SubOperationCount)";
		
		/// <summary>
		/// A header of exactly this text means protocol version 0; a header that starts with it
		/// carries the version after its last colon.
		/// </summary>
		const string BufferHeader = "Code";

		SqlServerDataStoreCode dataStore;
		protected SqlServerDataStoreCode DataStore { get { return dataStore; } }

		/// <summary>
		/// Set by ReadBufferFileHeader and passed to CodeProfilerData.Read for every item, so the
		/// header must be read before any item.
		/// </summary>
		int protocolVersion;

		/// <summary>
		/// Stack trace hashes already queued for insertion by any thread of this inserter. It is
		/// shared across threads and guarded by its SyncRoot.
		/// </summary>
		Hashtable stackTraceHashes = new Hashtable();

		/// <summary>
		/// -1 turns filtering off. Otherwise stop events shorter than this value are dropped; for
		/// example, with a filter of 5 a duration of 3 is discarded.
		/// </summary>
		double durationFilter = -1;

		/// <summary>
		/// Start events waiting for their matching stop event, keyed by ProfilerId.
		/// </summary>
		Hashtable pendingEvents = new Hashtable();

		/// <summary>
		/// This constructor initializes a new FastInserter instance to process the specified 
		/// buffer file.
		/// </summary>
		/// <param name="sourceFile">Name of the buffer file to process.</param>
		/// <param name="dataStore">Specifies the SQL Server data store for the insertion operations.</param>
		public SqlServerFastInserter(string sourceFile,
			SqlServerDataStoreCode dataStore) : base(sourceFile) { this.dataStore = dataStore; }
		/// <summary>
		/// This constructor initializes a new FastInserter instance to process the items within the 
		/// specified buffer file reader.
		/// </summary>
		/// <param name="reader">Specifies a BinaryReader instance to read buffer data from.</param>
		/// <param name="dataStore">Specifies the SQL Server data store for the insertion operations.</param>
		public SqlServerFastInserter(BinaryReader reader,
			SqlServerDataStoreCode dataStore) : base(reader) { this.dataStore = dataStore; }

		/// <summary>
		/// This function initializes any data required for the insert operation.  This function is 
		/// called prior to any insert operations.
		/// </summary>
		protected override void Initialize()
		{
			dataStore.Clear();
			dataStore.ClearCache();
		}

		/// <summary>
		/// This function returns an object of thread-local storage for the calling thread.
		/// </summary>
		/// <returns>An object of thread-local storage.</returns>
		protected override object CreateThreadLocalData()
		{
			// Each thread gets its own connection. It is opened here only if the factory returned
			// it unopened.
			SqlConnection connection = ConnectionSupport.CreateConnection();
			if( connection.State != ConnectionState.Open ) connection.Open();

			SqlCommand insertTrace = connection.CreateCommand();
			SqlCommand insertStackTrace = connection.CreateCommand();
			SqlCommand insertDuration = connection.CreateCommand();

			insertTrace.CommandText = InsertCodeTrace;
			// Parameters are created once with null values. InsertBatch only overwrites their
			// Value for each row, so these names must match both the SQL text and the names used
			// there.
			insertTrace.Parameters.AddWithValue("@RowID", null);
			insertTrace.Parameters.AddWithValue("@EntryID", null);
			insertTrace.Parameters.AddWithValue("@MethodName", null);
			insertTrace.Parameters.AddWithValue("@StartTime", null);
			insertTrace.Parameters.AddWithValue("@StartTimeTicks", null);
			insertTrace.Parameters.AddWithValue("@StackTraceHash", null);
			insertTrace.Parameters.AddWithValue("@Category", null);
			insertTrace.Parameters.AddWithValue("@SubCategory", null);
			insertTrace.Parameters.AddWithValue("@AppDomainName", null);
			insertTrace.Parameters.AddWithValue("@ThreadID", null);
			insertTrace.Parameters.AddWithValue("@UserName", null);
			insertTrace.Parameters.AddWithValue("@ProcessName", null);
			insertTrace.Parameters.AddWithValue("@Parameters", null);
			insertTrace.Parameters.AddWithValue("@CallDepth", null);
			insertTrace.Parameters.AddWithValue("@ParentEntryID", null);

			insertStackTrace.CommandText = InsertCodeTraceStack;
			insertStackTrace.Parameters.AddWithValue("@StackTraceHash", null);
			insertStackTrace.Parameters.AddWithValue("@StackTrace", null);

			insertDuration.CommandText = InsertDurationTrace;
			insertDuration.Parameters.AddWithValue("@EntryID", null);
			insertDuration.Parameters.AddWithValue("@SubOperation", null);
			insertDuration.Parameters.AddWithValue("@Duration", null);
			insertDuration.Parameters.AddWithValue("@SubOperationCount", null);

			// The string keys here are the ones that InsertBatch and DestroyThreadLocalData look
			// up, so all three places must stay in sync.
			ThreadLocalData threadData = new ThreadLocalData(connection);
			threadData.Commands["InsertCodeTrace"] = insertTrace;
			threadData.Commands["InsertCodeTraceStack"] = insertStackTrace;
			threadData.Commands["InsertDurationTrace"] = insertDuration;

			return threadData;
		}

		/// <summary>
		/// This function releases any resources associated with the specified thread-local data object.
		/// </summary>
		/// <param name="threadData">An object returned by the CreateThreadLocalData method.</param>
		protected override void DestroyThreadLocalData(object threadData)
		{
			if( threadData == null ) return;
			// Any failure during cleanup is swallowed, so releasing one thread's resources cannot
			// raise an exception.
			try
			{
				ThreadLocalData data = (ThreadLocalData)threadData;
				((SqlCommand)data.Commands["InsertCodeTrace"]).Dispose();
				((SqlCommand)data.Commands["InsertCodeTraceStack"]).Dispose();
				((SqlCommand)data.Commands["InsertDurationTrace"]).Dispose();
				// The connection is closed only after its three commands have been disposed.
				data.Connection.Close();
			}
			catch { }
		}

		public override void Run(ImportBufferProgressCallback callback)
		{
			// Locking on the write connection makes the whole import exclusive against other code
			// that locks the same object.
			lock( dataStore.WriteConnection )
			{
				// UpdateCount runs even when the import throws. Its own failure is ignored, so it
				// cannot replace the original exception.
				try { base.Run(callback); }
				finally { try { dataStore.UpdateCount(); } catch { } }
			}
		}

		#region Base class implementations

		protected override ProfilerData ReadItem(BinaryReader reader)
		{
			try
			{
				// Any error while reading an item is turned into a null result instead of an
				// exception.
				return CodeProfilerData.Read(reader, protocolVersion);
			}
			catch { return null; }
		}

		protected override void ReadBufferFileHeader(BinaryReader reader)
		{
			string header = reader.ReadString();
			// Examples: "Code" gives version 0 and "Code:3" gives 3. "Code:x" fails in
			// Int32.Parse, and "CodeX" has no colon; both fall through to the corrupt-file
			// exception.
			if( header == BufferHeader ) { protocolVersion = 0; return; }
			else if( header.StartsWith(BufferHeader) )
			{
				try
				{
					int versionIndex = header.LastIndexOf(':');
					if( versionIndex >= 0 ) { protocolVersion = Int32.Parse(header.Substring(versionIndex + 1)); return; }
				}
				catch {}
			}
			throw new Exception("Corrupt buffer file.");
		}
		
		protected override void InsertBatch(IList data, object threadData)
		{
			SqlConnection connection = ((ThreadLocalData)threadData).Connection;
			SqlCommand insertTrace = (SqlCommand)((ThreadLocalData)threadData).Commands["InsertCodeTrace"];
			SqlCommand insertStackTrace = (SqlCommand)((ThreadLocalData)threadData).Commands["InsertCodeTraceStack"];
			SqlCommand insertDuration = (SqlCommand)((ThreadLocalData)threadData).Commands["InsertDurationTrace"];

			// Stack traces first seen in this batch. They are collected during the trace loop and
			// written in the second phase.
			Hashtable newStackTraces = new Hashtable();

			int i;
			// Up to five attempts. A deadlock (1205) rolls back and retries the whole batch, while
			// any other error is rethrown.
			for( i=0; i<5; i++ )
			{
				SqlTransaction trans = null;
				try
				{
					// Trace and duration inserts share one transaction, so an entry's trace row
					// and duration rows commit or roll back together.
					trans = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
					insertTrace.Transaction = trans;
					insertDuration.Transaction = trans;
					
					foreach( ProcessedData item in data )
					{
						CombinedCodeProfilingEvent evt = item.Data as CombinedCodeProfilingEvent;
						if( evt != null )
						{
							// The trace row stores only this hash; the full text goes to the stack
							// trace table.
							string stackTraceHash = CodeProfilerDataStore.GetHash(evt.StackTrace);

							insertTrace.Parameters["@RowID"].Value = item.RowID;
							insertTrace.Parameters["@EntryID"].Value = evt.EventID;
							insertTrace.Parameters["@MethodName"].Value = evt.MethodName;
							insertTrace.Parameters["@StartTime"].Value = evt.StartTime;
							insertTrace.Parameters["@StartTimeTicks"].Value = evt.StartTime.Ticks;
							insertTrace.Parameters["@StackTraceHash"].Value = stackTraceHash;
							insertTrace.Parameters["@Category"].Value = evt.Category;
							insertTrace.Parameters["@SubCategory"].Value = evt.SubCategory;
							insertTrace.Parameters["@AppDomainName"].Value = evt.AppDomainName;
							insertTrace.Parameters["@ThreadID"].Value = evt.ThreadID;
							insertTrace.Parameters["@UserName"].Value = evt.UserName;
							insertTrace.Parameters["@ProcessName"].Value = evt.ProcessName;
							insertTrace.Parameters["@Parameters"].Value = evt.Parameters;
							insertTrace.Parameters["@CallDepth"].Value = evt.CallDepth;
							insertTrace.Parameters["@ParentEntryID"].Value = evt.ParentEventID;

							insertTrace.ExecuteNonQuery();

							// The lock lets only one thread queue a given hash, so each stack
							// trace text is sent at most once by this inserter.
							lock( stackTraceHashes.SyncRoot )
							{
								bool newStackTrace = !stackTraceHashes.Contains(stackTraceHash);
								if( newStackTrace )
								{
									stackTraceHashes[stackTraceHash] = stackTraceHash;
									newStackTraces[stackTraceHash] = evt.StackTrace;
								}
							}

							// One duration row is written per entry, including the overall
							// duration that PreFilter stores under the empty key.
							foreach( DictionaryEntry duration in evt.Durations )
							{
								string subOperation = (string)duration.Key;
								SubOperationData durationData = (SubOperationData)duration.Value;

								insertDuration.Parameters["@EntryID"].Value = evt.EventID;
								insertDuration.Parameters["@SubOperation"].Value = subOperation;
								insertDuration.Parameters["@Duration"].Value = durationData.OperationDuration;
								insertDuration.Parameters["@SubOperationCount"].Value = durationData.OperationCount;

								insertDuration.ExecuteNonQuery();
							}
						}
					}
					trans.Commit();
					// Clearing trans after commit stops the finally block from rolling back
					// committed work, and break ends the retries.
					trans = null;
					break;
				}
				catch( SqlException e )
				{
					if( e.Number != 1205 ) throw;	// 1205 is a deadlock, which is retried
				}
				catch { throw; }
				finally
				{
					// A rollback error is swallowed so that the exception which caused the
					// rollback still propagates.
					try { if( trans != null ) trans.Rollback(); }
					catch {}
				}
			}

			// Save stack trace data
			for( i=0; i<5; i++ )
			{
				SqlTransaction trans = null;
				try
				{
					// Stack traces are written only after the trace transaction has finished, with
					// the same deadlock retry rule. The IF NOT EXISTS guard makes a hash already
					// stored by another writer harmless.
					trans = connection.BeginTransaction(IsolationLevel.ReadUncommitted);
					insertStackTrace.Transaction = trans;
					
					foreach( DictionaryEntry entry in newStackTraces )
					{
						string stackTraceHash = (string)entry.Key;
						string stackTrace = (string)entry.Value;

						insertStackTrace.Parameters["@StackTraceHash"].Value = stackTraceHash;
						insertStackTrace.Parameters["@StackTrace"].Value = stackTrace;

						insertStackTrace.ExecuteNonQuery();
					}
					trans.Commit();
					trans = null;
					break;
				}
				catch( SqlException e )
				{
					if( e.Number != 1205 ) throw;	// 1205 is a deadlock, which is retried
				}
				catch { throw; }
				finally
				{
					try { if( trans != null ) trans.Rollback(); }
					catch {}
				}
			}
		}

		protected override ProcessedData PreFilter(ProcessedData data, object threadData)
		{
			// A null from the base filter drops the item.
			data = base.PreFilter (data, threadData);

			if( data == null ) return null;

			// Start events are only remembered; returning null keeps them out of the insert batch.
			if( data.Data is StartProfilingEvent )
			{
				StartProfilingEvent startEvent = (StartProfilingEvent)data.Data;
				pendingEvents[startEvent.ProfilerId] = startEvent;
				return null;
			}

			if( data.Data is StopProfilingEvent )
			{
				StopProfilingEvent stopEvent = (StopProfilingEvent)data.Data;
				StartProfilingEvent startEvent = (StartProfilingEvent)pendingEvents[stopEvent.ProfilerId];
				// The pending entry is removed before the checks, so a stop event frees its slot
				// even when it is dropped.
				pendingEvents.Remove(stopEvent.ProfilerId);
				if( startEvent == null ) return null;
				// Worked example: with DurationFilter 10, a stop duration of 9.5 is dropped, while
				// 10 passes.
				if( durationFilter > -1 && stopEvent.Duration < durationFilter ) return null;

				CombinedCodeProfilingEvent evt = new CombinedCodeProfilingEvent(
					startEvent.ProfilerId, startEvent.MethodName, startEvent.Category, startEvent.Subcategory, 
                    startEvent.StackTrace, CodeProfilerDataStore.ConvertToString(String.Empty,stopEvent.FunctionParameters), 
                    startEvent.AppDomainName, startEvent.ThreadID, startEvent.ProcessName,
					startEvent.UserName, startEvent.StartDate, startEvent.CallDepth, startEvent.ParentProfilerId);

				// The overall duration is recorded under an empty sub-operation name with a count
				// of 0, followed by each named sub-operation.
				evt.AddDuration(String.Empty, stopEvent.Duration, 0);
				if( stopEvent.SubOperationDurations != null && stopEvent.SubOperationDurations.Count > 0 )
				{
					foreach( DictionaryEntry entry in stopEvent.SubOperationDurations )
					{
						string subOperation = (string)entry.Key;
						SubOperationData duration = (SubOperationData)entry.Value;
						evt.AddDuration(subOperation, duration.OperationDuration, duration.OperationCount);
					}
				}

				// The combined event keeps the stop event's RowID.
				return new ProcessedData(data.RowID, evt);
			}

			// Event types other than start and stop are dropped.
			return null;
		}

		public double DurationFilter { get { return durationFilter; } set { durationFilter = value; } }

		protected override bool AlreadyInserted(ProcessedData data)
		{
			// No item is skipped here; repeats are absorbed by the IF NOT EXISTS guards in the
			// insert statements.
			return false;
		}
		#endregion

		#region Thread-local Data

		/// <summary>
		/// This class holds data that is specific to the calling thread.
		/// </summary>
		protected class ThreadLocalData
		{
			/// <summary>
			/// The connection belongs to one worker thread and is closed by DestroyThreadLocalData.
			/// </summary>
			SqlConnection connection;
			/// <summary>
			/// Holds the thread's prepared SqlCommand objects under the names set in
			/// CreateThreadLocalData.
			/// </summary>
			IDictionary commands = new Hashtable();

			public ThreadLocalData(SqlConnection connection) { this.connection = connection; }

			public SqlConnection Connection { get { return connection; } }
			public IDictionary Commands { get { return commands; } }
		}

		#endregion
	}
}
