/*
 * Imports SQL profiling buffers into SQL Server, on top of the multi-threaded FastInserter.
 * ReadItem pairs each start event with its end event by operation ID, applies the duration, error
 * and substring filters, and returns one combined event. InsertBatch writes those events, the
 * code-block references and any stack trace not yet queued in this run, using the worker's own
 * connection and commands. Each of these three writes runs in its own transaction and is retried
 * on SQL error 1205. Run holds the data store's write connection lock for the whole import and
 * refreshes the stored count afterwards.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Collections;
using Brareza.Profiling;
using Brareza.Profiling.Support;

namespace Brareza.Profiling.SQLProfiling
{
	public class SqlServerFastInserter : FastInserter
	{
		private SqlServerDataStoreSql dataStore;
		/// <summary>
		/// Set by ReadBufferFileHeader and passed to every SqlProfilerData.Read call.
		/// </summary>
		private int protocolVersion;
		private string substringFilter;

		/// <summary>
		/// -1 disables the duration filter; any value above -1 drops paired operations shorter than
		/// it.
		/// </summary>
		private double durationFilter = -1;
		private bool captureOnlyErrors;

		/// <summary>
		/// Stack hashes already queued in this run, shared by all workers, so each stack text is
		/// collected for insertion only once.
		/// </summary>
		private Hashtable stackTraceHashes = new Hashtable();
		/// <summary>
		/// Start events waiting for their end event, keyed by operation ID; entries of operations
		/// that never end stay here.
		/// </summary>
		private Hashtable pendingEvents = new Hashtable();

		private SqlTransactionTracker transactionTracker = new SqlTransactionTracker();

		private const string BufferHeader = "SQL";

		/// <summary>
		/// The connection and the three prepared commands for one worker thread, keyed by name, so
		/// that workers never share a connection.
		/// </summary>
		protected class ThreadLocalData
		{
			private SqlConnection connection;
			private IDictionary commands = new Hashtable();

			public ThreadLocalData( SqlConnection connection )
			{
				this.connection = connection;
			}

			public SqlConnection Connection
			{
				get
				{
					return connection;
				}
			}

			public IDictionary Commands
			{
				get
				{
					return commands;
				}
			}
		}
		/// <summary>
		/// The IF NOT EXISTS guard makes a repeated EntryID a no-op, so retrying a batch cannot
		/// create duplicate trace rows.
		/// </summary>
		const string InsertSqlTrace =
			"IF NOT EXISTS( SELECT 1 FROM Prf_SqlTrace WHERE EntryID=@EntryID ) "
			+ "INSERT INTO Prf_SqlTrace (RowID, EntryID, CommandText, RawCommandText, "
			+ "CommandTimeout, StackTraceHash, StartTime, Duration, "
			+ "ProcessName, ThreadID, ErrorCondition, TransactionID, TopLevel, DatabaseName, StartTimeTicks) "
			+ "VALUES (@RowID, @EntryID, @CommandText, @RawCommandText, @CommandTimeout, @StackTraceHash, "
			+ "@StartTime, @Duration, @ProcessName, @ThreadID, @ErrorCondition, @TransactionID, @TopLevel, @DatabaseName, @StartTimeTicks)"
			;

		const string InsertSqlTraceStack =
			"IF NOT EXISTS( SELECT 1 FROM Prf_SqlStackTraces WHERE Hash=@StackTraceHash ) "
			+ "INSERT INTO Prf_SqlStackTraces (Hash, StackTrace) VALUES (@StackTraceHash, @StackTrace)"
			;

		string InsertRef = "IF NOT EXISTS( SELECT 1 FROM Prf_SqlCodeRefs WHERE SqlEntryID = @SqlEntryID AND CodeEntryID = @CodeEntryID ) "
			+ "INSERT INTO Prf_SqlCodeRefs (SqlEntryID, CodeEntryID, Depth) "
			+ "VALUES (@SqlEntryID, @CodeEntryID, @Depth)"
			;

		public SqlServerFastInserter( string sourceFile, SqlServerDataStoreSql dataStore )
			: base( sourceFile )
		{
			this.dataStore = dataStore;
		}

		public SqlServerFastInserter( BinaryReader reader, SqlServerDataStoreSql dataStore )
			: base( reader )
		{
			this.dataStore = dataStore;
		}

		protected SqlServerDataStoreSql DataStore
		{
			get
			{
				return dataStore;
			}
		}

		protected override void Initialize()
		{
			// Empties the target store before any worker starts inserting.
			dataStore.Clear();
			dataStore.ClearCache();
		}

		protected override object CreateThreadLocalData()
		{
			SqlConnection connection = ConnectionSupport.CreateConnection();

			if ( connection.State != ConnectionState.Open )
				connection.Open();

			// create command objects
			SqlCommand cmdInsert = connection.CreateCommand();
			SqlCommand cmdInsertStack = connection.CreateCommand();
			SqlCommand cmdInsertRef = connection.CreateCommand();

			cmdInsert.CommandText = InsertSqlTrace;
			// Values are placeholders; InsertBatch sets each parameter for every row.
			cmdInsert.Parameters.AddWithValue( "@RowID", null );
			cmdInsert.Parameters.AddWithValue( "@EntryID", null );
			cmdInsert.Parameters.AddWithValue( "@CommandText", null );
			cmdInsert.Parameters.AddWithValue( "@RawCommandText", null );
			cmdInsert.Parameters.AddWithValue( "@CommandTimeout", null );
			cmdInsert.Parameters.AddWithValue( "@StackTraceHash", null );
			cmdInsert.Parameters.AddWithValue( "@StartTime", null );
			cmdInsert.Parameters.AddWithValue( "@StartTimeTicks", null );
			cmdInsert.Parameters.AddWithValue( "@Duration", null );
			cmdInsert.Parameters.AddWithValue( "@ProcessName", null );
			cmdInsert.Parameters.AddWithValue( "@ThreadID", null );
			cmdInsert.Parameters.AddWithValue( "@ErrorCondition", null );
			cmdInsert.Parameters.AddWithValue( "@TransactionID", null );
			cmdInsert.Parameters.AddWithValue( "@TopLevel", null );
			cmdInsert.Parameters.AddWithValue( "@DatabaseName", null );

			cmdInsertStack.CommandText = InsertSqlTraceStack;
			cmdInsertStack.Parameters.AddWithValue( "@StackTraceHash", null );
			cmdInsertStack.Parameters.AddWithValue( "@StackTrace", null );

			cmdInsertRef.CommandText = InsertRef;
			cmdInsertRef.Parameters.AddWithValue( "@SqlEntryID", null );
			cmdInsertRef.Parameters.AddWithValue( "@CodeEntryID", null );
			cmdInsertRef.Parameters.AddWithValue( "@Depth", null );

			ThreadLocalData data = new ThreadLocalData( connection );
			data.Commands["InsertSqlTrace"] = cmdInsert;
			data.Commands["InsertSqlTraceStack"] = cmdInsertStack;
			data.Commands["InsertRef"] = cmdInsertRef;

			return data;
		}

		protected override void DestroyThreadLocalData( object threadData )
		{
			if ( threadData == null )
				return;

			// Errors during cleanup are swallowed so that one failing command cannot stop the
			// thread from finishing.
			try
			{
				ThreadLocalData t = (ThreadLocalData) threadData;
				((SqlCommand) t.Commands["InsertSqlTrace"]).Dispose();
				((SqlCommand) t.Commands["InsertSqlTraceStack"]).Dispose();
				((SqlCommand) t.Commands["InsertRef"]).Dispose();
				t.Connection.Close();
			}
			catch
			{
			}
		}

		public override void Run( ImportBufferProgressCallback callback )
		{
			// Holding the write connection lock for the whole import keeps other writers that lock
			// it out until the count has been updated.
			lock ( dataStore.WriteConnection )
			{
				try
				{
					base.Run( callback );
				}
				finally
				{
					try
					{
						dataStore.UpdateCount();
					}
					catch
					{
					}
				}
			}
		}

		protected override ProfilerData ReadItem( BinaryReader reader )
		{
			try
			{
				// Keeps reading until one record passes every filter or the reader returns null,
				// so start events and filtered operations never reach the caller.
				while ( true )
				{
					ProfilerData data = SqlProfilerData.Read( reader, protocolVersion );

					if ( data == null )
					{
						return null;
					}

					if ( data is StartOperationEvent )
					{
						StartOperationEvent startOp = (StartOperationEvent) data;

						// Hashtable reads and writes are guarded by its SyncRoot, even though
						// ReadItem is normally reached through PullData's lock.
						lock ( pendingEvents.SyncRoot )
						{
							pendingEvents[startOp.OperationID] = startOp;
						}
					}
					else if ( data is EndOperationEvent )
					{
						EndOperationEvent endOp = (EndOperationEvent) data;
						StartOperationEvent startOp;

						lock ( pendingEvents.SyncRoot )
						{
							startOp = (StartOperationEvent) pendingEvents[endOp.OperationID];
							pendingEvents.Remove( endOp.OperationID );
						}

						// An end event with no matching start is dropped.
						if ( startOp != null )
						{
							// filter...
							if ( durationFilter > -1 )
							{
								if ( endOp.Duration < durationFilter )
									continue;
							}

							if ( captureOnlyErrors )
							{
								// Example: an ErrorCondition of "Return Value: 0" or an empty one
								// counts as success and is skipped when only errors are captured.
								bool isAnError = endOp.ErrorCondition != null && endOp.ErrorCondition.Length > 0
									&& !endOp.ErrorCondition.StartsWith( "Return Value" );

								if ( !isAnError )
									continue;
							}

							// succeed!
							CombinedSqlProfilingEvent combinedData = new CombinedSqlProfilingEvent
								( startOp.OperationID, startOp.CommandText, startOp.RawCommandText,
									startOp.CommandTimeout,
									startOp.StackTrace, startOp.StartTime, startOp.ProcessName, startOp.ThreadID,
									startOp.CodeBlocks, endOp.Duration, endOp.ErrorCondition, string.Empty, startOp.DatabaseName );

							// Transactions are tracked before the substring filter, so operations
							// that the filter then drops still feed the tracker.
							transactionTracker.TrackTransactions( combinedData );

							if ( substringFilter == null || combinedData.ContainsSubstring( substringFilter ) )
							{
								return combinedData;
							}
						}
					}
				}
			}
			catch
			{
				// Any read failure returns null, which the base class treats as end of data for
				// the whole run.
				return null;
			}
		}

		protected override void ReadBufferFileHeader( BinaryReader reader )
		{
			string header = reader.ReadString();

			// A bare "SQL" header means protocol 0; "SQL" followed by ":N" selects protocol N, for
			// example "SQL:3" gives 3.
			if ( header == BufferHeader )
			{
				protocolVersion = 0;
				return;
			}
			else if ( header.StartsWith( BufferHeader ) )
			{
				try
				{
					int ndx = header.LastIndexOf( ':' );

					if ( ndx >= 0 )
					{
						protocolVersion = int.Parse( header.Substring( ndx + 1 ) );
						return;
					}
				}
				catch
				{
				}
			}

			// Reached when the header does not start with "SQL", has no colon, or has a version
			// that does not parse.
			throw new Exception( "Corrupt buffer file." );
		}

		protected override void InsertBatch( IList data, object threadData )
		{
			SqlConnection con = ((ThreadLocalData) threadData).Connection;
			SqlCommand cmdInsert = (SqlCommand) ((ThreadLocalData) threadData).Commands["InsertSqlTrace"];
			SqlCommand cmdInsertStack = (SqlCommand) ((ThreadLocalData) threadData).Commands["InsertSqlTraceStack"];
			SqlCommand cmdInsertRef = (SqlCommand) ((ThreadLocalData) threadData).Commands["InsertRef"];

			// Stack traces whose hash this batch is the first in the run to claim; they are
			// written in the third phase.
			var sqlAndStack = new Hashtable();
			// Code-block lists by operation ID, written in the second phase.
			var sqlAndCodeRef = new Hashtable();

			// Up to five attempts; only error 1205 leads to another attempt, and any other
			// exception propagates out of the batch.
			for ( int i = 0; i < 5; i++ )
			{
				//try insert
				SqlTransaction t = null;

				try
				{
					t = con.BeginTransaction( IsolationLevel.ReadUncommitted );
					cmdInsert.Transaction = t;
					cmdInsertRef.Transaction = t;

					//process data...
					foreach ( ProcessedData o in data )
					{
						CombinedSqlProfilingEvent e = o.Data as CombinedSqlProfilingEvent;

						// ignore
						if ( e == null )
							continue;

						// compute hash
						string stackHash = SqlProfilerDataStore.GetHash( e.StackTrace );

						cmdInsert.Parameters["@RowID"].Value = o.RowID;
						cmdInsert.Parameters["@EntryID"].Value = e.OperationID;
						cmdInsert.Parameters["@CommandText"].Value = e.CommandText;
						cmdInsert.Parameters["@RawCommandText"].Value = e.RawCommandText;
						cmdInsert.Parameters["@CommandTimeout"].Value = e.CommandTimeout;
						cmdInsert.Parameters["@StackTraceHash"].Value = stackHash;
						cmdInsert.Parameters["@StartTime"].Value = e.StartTime;
						cmdInsert.Parameters["@StartTimeTicks"].Value = e.StartTime.Ticks;
						cmdInsert.Parameters["@Duration"].Value = e.Duration;
						cmdInsert.Parameters["@ProcessName"].Value = e.ProcessName;
						cmdInsert.Parameters["@ThreadID"].Value = e.ThreadID;
						cmdInsert.Parameters["@ErrorCondition"].Value = e.ErrorCondition;
						// A missing transaction ID is stored as an empty string.
						cmdInsert.Parameters["@TransactionID"].Value = e.TransactionID == null ? string.Empty : e.TransactionID;
						// An operation with no code blocks is marked as top level.
						cmdInsert.Parameters["@TopLevel"].Value = e.CodeBlocks == null || e.CodeBlocks.Length == 0;
						cmdInsert.Parameters["@DatabaseName"].Value = e.DatabaseName;

						cmdInsert.ExecuteNonQuery();

						// The shared set is updated under its SyncRoot because all workers check
						// and add hashes concurrently.
						lock ( stackTraceHashes.SyncRoot )
						{
							if ( !stackTraceHashes.Contains( stackHash ) )
							{
								stackTraceHashes[stackHash] = stackHash;
								// A retried attempt sees the hash as already claimed, but the
								// entry stays in this batch's table, which is kept across
								// attempts.
								sqlAndStack[stackHash] = e.StackTrace;
							}
						}

						// insert code reference data
						if ( e.CodeBlocks != null && e.CodeBlocks.Length > 0 )
						{
							sqlAndCodeRef[e.OperationID] = e.CodeBlocks;
						}
					}

					t.Commit();
					t = null;

					break;
				}
				catch ( SqlException ex )
				{
					// DeadlockVictim
					if ( ex.Number != 1205 )
						throw;
				}
				catch
				{
					throw;
				}
				finally
				{
					// tries to roll back the transaction (if it has not been committed)
					try
					{
						if ( t != null )
							t.Rollback();
					}
					catch
					{
					}
				}
			}

			// insert code ref table (identifies relationships between a sql data and code entry)
			for ( int i = 0; i < 5; i++ )
			{
				//try insert
				SqlTransaction t = null;

				try
				{
					t = con.BeginTransaction( IsolationLevel.ReadUncommitted );
					cmdInsertRef.Transaction = t;

					foreach ( DictionaryEntry e in sqlAndCodeRef )
					{
						Guid key = (Guid) e.Key;
						Guid[] value = (Guid[]) e.Value;

						cmdInsertRef.Parameters["@SqlEntryID"].Value = key;

						// Depth is each code block's index in the operation's list, starting at 0.
						for ( int j = 0; j < value.Length; j++ )
						{
							cmdInsertRef.Parameters["@CodeEntryID"].Value = value[j];
							cmdInsertRef.Parameters["@Depth"].Value = j;

							cmdInsertRef.ExecuteNonQuery();
						}
					}

					t.Commit();
					t = null;

					break;
				}
				catch ( SqlException ex )
				{
					// DeadlockVictim
					if ( ex.Number != 1205 )
						throw;
				}
				catch
				{
					throw;
				}
				finally
				{
					// tries to roll back the transaction (if it has not been committed)
					try
					{
						if ( t != null )
							t.Rollback();
					}
					catch
					{
					}
				}
			}

			// insert stack table if necessary
			for ( int i = 0; i < 5; i++ )
			{
				//try insert
				SqlTransaction t = null;

				try
				{
					t = con.BeginTransaction( IsolationLevel.ReadUncommitted );
					cmdInsertStack.Transaction = t;

					foreach ( DictionaryEntry e in sqlAndStack )
					{
						string stackHash = (string) e.Key;
						string stack = (string) e.Value;

						cmdInsertStack.Parameters["@StackTraceHash"].Value = stackHash;
						cmdInsertStack.Parameters["@StackTrace"].Value = stack;

						// Stack texts are written after the trace rows that refer to them, in a
						// separate transaction.
						cmdInsertStack.ExecuteNonQuery();
					}
					t.Commit();
					t = null;

					break;
				}
				catch ( SqlException ex )
				{
					// DeadlockVictim
					if ( ex.Number != 1205 )
						throw;
				}
				catch
				{
					throw;
				}
				finally
				{
					// tries to roll back the transaction (if it has not been committed)
					try
					{
						if ( t != null )
							t.Rollback();
					}
					catch
					{
					}
				}
			}
		}

		protected override ProcessedData PreFilter( ProcessedData data, object threadData )
		{
			return base.PreFilter( data, threadData );
		}

		public string SubstringFilter
		{
			get
			{
				return substringFilter;
			}
			set
			{
				substringFilter = value;
			}
		}

		public double DurationFilter
		{
			get
			{
				return durationFilter;
			}
			set
			{
				durationFilter = value;
			}
		}

		public bool CaptureOnlyErrors
		{
			get
			{
				return captureOnlyErrors;
			}
			set
			{
				captureOnlyErrors = value;
			}
		}

		/// <summary>
		/// Always false, so PreFilter keeps every item and each one receives a row ID.
		/// </summary>
		protected override bool AlreadyInserted( ProcessedData data )
		{
			// determine if this data as already been inserted
			return false;
		}

	}
}
