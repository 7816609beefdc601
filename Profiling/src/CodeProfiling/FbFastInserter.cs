/*
 * Imports code-profiling buffer files into a Firebird database. Buffered events are read according
 * to a protocol version taken from the file header. PreFilter pairs each start event with its stop
 * event into one combined event. InsertBatch then writes each combined event and its durations
 * through per-thread stored-procedure commands, and writes each newly seen stack trace in a second
 * transaction. A hash set shared across threads keeps each stack trace from being scheduled for
 * insertion more than once.
 */
using System;
using System.Data;
using System.IO;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using FirebirdSql.Data.FirebirdClient;

using Brareza.Profiling;



namespace Brareza.Profiling.CodeProfiling
{
	public class FbFastInserter : FastInserter
	{



		/// <summary>
		/// Expected header prefix: exactly "Code" means protocol 0, while a header such as "Code:3"
		/// yields protocol 3 from the text after the last colon.
		/// </summary>
		private const string BufferHeader = "Code";

		private FbDataStoreCode dataStore;
		private int protocolVersion;
		/// <summary>
		/// Shared by every thread running InsertBatch and guarded by its SyncRoot; a hash is added
		/// as soon as its trace is scheduled for writing.
		/// </summary>
		private Hashtable stackTraceHashes = new Hashtable();
		/// <summary>
		/// Any value of -1 or below disables duration filtering in PreFilter.
		/// </summary>
		private double durationFilter = -1; //don't filter by default
		/// <summary>
		/// Start events waiting for their matching stop event, keyed by ProfilerId; an entry is
		/// removed when the stop arrives.
		/// </summary>
		private Hashtable pendingEvents = new Hashtable();


		public FbFastInserter( string sourceFile, FbDataStoreCode dataStore )
			: base( sourceFile )
		{
			this.dataStore = dataStore;
		}


		public FbFastInserter( BinaryReader reader, FbDataStoreCode dataStore )
			: base( reader )
		{
			this.dataStore = dataStore;
		}


		protected FbDataStoreCode DataStore
		{
			get { return this.dataStore; }
		}


		protected override void Initialize()
		{
			this.dataStore.Clear();
			this.dataStore.ClearCache();
		}


		/// <summary>
		/// Opens (or reuses) a connection and prepares three stored-procedure commands with null
		/// placeholder parameters. InsertBatch fills them per row and looks them up by these exact
		/// dictionary keys, so the key strings must stay in sync.
		/// </summary>
		protected override object CreateThreadLocalData()
		{

			FbConnection connection = this.dataStore.CreateConnection();

			// Take advantage of connection pooling - don't make another connection if one is open for this thread.
			if (connection.State != ConnectionState.Open)
			{
				connection.Open();
			}

			FbCommand insertCodeTrace = connection.CreateCommand();
			FbCommand insertStack = connection.CreateCommand();
			FbCommand insertDuration = connection.CreateCommand();

			insertCodeTrace.CommandText = "Prf_spFIInsertCodeTrace";
			insertCodeTrace.CommandType = CommandType.StoredProcedure;
			insertCodeTrace.Parameters.AddWithValue("@RowID", null);
			insertCodeTrace.Parameters.AddWithValue("@EntryID", null);
			insertCodeTrace.Parameters.AddWithValue("@MethodName", null);
			insertCodeTrace.Parameters.AddWithValue("@StartTime", null);
			insertCodeTrace.Parameters.AddWithValue("@StackTraceHash", null);
			insertCodeTrace.Parameters.AddWithValue("@Category", null);
			insertCodeTrace.Parameters.AddWithValue("@SubCategory", null);
			insertCodeTrace.Parameters.AddWithValue("@AppDomainName", null);
			insertCodeTrace.Parameters.AddWithValue("@ThreadID", null);
			insertCodeTrace.Parameters.AddWithValue("@UserName", null);
			insertCodeTrace.Parameters.AddWithValue("@ProcessName", null);
			insertCodeTrace.Parameters.AddWithValue("@Parameters", null);
			insertCodeTrace.Parameters.AddWithValue("@CallDepth", null);
			insertCodeTrace.Parameters.AddWithValue("@ParentEntryID", null);
			insertCodeTrace.Parameters.AddWithValue("@StartTimeTicks", null);

			insertStack.CommandText = "Prf_spInsertCodeStackTrace";
			insertStack.CommandType = CommandType.StoredProcedure;
			insertStack.Parameters.AddWithValue("@StackTraceHash", null);
			insertStack.Parameters.AddWithValue("@StackTrace", null);

			insertDuration.CommandText = "Prf_spInsertDurationTrace";
			insertDuration.CommandType = CommandType.StoredProcedure;
			insertDuration.Parameters.AddWithValue("@EntryID", null);
			insertDuration.Parameters.AddWithValue("@SubOperation", null);
			insertDuration.Parameters.AddWithValue("@Duration", null);
			insertDuration.Parameters.AddWithValue("@SubOperationCount", null);

			ThreadLocalData result = new ThreadLocalData( connection );
			result.Commands[ "InsertCodeTrace" ] = insertCodeTrace;
			result.Commands[ "InsertCodeTraceStack" ] = insertStack;
			result.Commands[ "InsertDurationTrace" ] = insertDuration;

			return result;
		}


		/// <summary>
		/// Disposes the three commands and closes the connection; a null argument is ignored and
		/// any failure during cleanup is swallowed.
		/// </summary>
		protected override void DestroyThreadLocalData( object threadData )
		{
			if ( threadData == null )
			{
				return;
			}


			try
			{
				ThreadLocalData data = (ThreadLocalData)threadData;

				((FbCommand)data.Commands[ "InsertCodeTrace" ]).Dispose();
				((FbCommand)data.Commands[ "InsertCodeTraceStack" ]).Dispose();
				((FbCommand)data.Commands[ "InsertDurationTrace" ]).Dispose();

				data.Connection.Close();
			}
			catch
			{
				// eat it.
			}
		}


		/// <summary>
		/// Holds the store's write connection lock for the whole import, so only one Run writes
		/// through this store at a time. UpdateCount runs even if the import throws, and its own
		/// errors are discarded.
		/// </summary>
		public override void Run( ImportBufferProgressCallback callback )
		{
			lock ( this.dataStore.WriteConnection )
			{
				try
				{
					base.Run( callback );
				}
				finally
				{

					try
					{
						this.dataStore.UpdateCount();
					}
					catch
					{
						//totally.
					}
				}
			}
		}


		/// <summary>
		/// Any read error yields null instead of an exception; protocolVersion must already have
		/// been set by ReadBufferFileHeader.
		/// </summary>
		protected override ProfilerData ReadItem( BinaryReader reader )
		{
			try
			{
				return CodeProfilerData.Read( reader, this.protocolVersion );
			}
			catch
			{
				return null;
			}
		}


		/// <summary>
		/// Examples: "Code" gives version 0; "Code:2" gives 2; "Code:x" fails int.Parse, which is
		/// caught and ends in the corrupt-file exception; a header not starting with "Code" throws
		/// directly.
		/// </summary>
		protected override void ReadBufferFileHeader( BinaryReader reader )
		{
			string header = reader.ReadString();

			if ( header == BufferHeader )
			{
				this.protocolVersion = 0;

				return;
			}

			if ( header.StartsWith( BufferHeader ) )
			{
				try
				{
					int separator = header.LastIndexOf( ':' );

					if ( separator >= 0)
					{
						this.protocolVersion = int.Parse( header.Substring( separator + 1 ));

						return;
					}
				}
				catch {}
			}

			throw new Exception("Corrupt buffer file.");
		}


		/// <summary>
		/// Works in two phases. First, events and their durations are written in one transaction,
		/// attempted up to five times. Then stack traces first seen in this batch are written in a
		/// separate transaction.
		/// </summary>
		protected override void InsertBatch( IList data, object threadData )
		{
			FbConnection connection = ((ThreadLocalData)threadData).Connection;

			FbCommand insertCodeTrace = (FbCommand)((ThreadLocalData)threadData).Commands[ "InsertCodeTrace" ];
			FbCommand insertStack = (FbCommand)((ThreadLocalData)threadData).Commands[ "InsertCodeTraceStack" ];
			FbCommand insertDuration = (FbCommand)((ThreadLocalData)threadData).Commands[ "InsertDurationTrace" ];

			// Hash to stack-trace text, collected only for this batch and consumed by the second
			// phase.
			Hashtable pendingStackTraces = new Hashtable();


			// Repeat transaction up to 5 times if we can't get a lock
			for ( int attempt = 0; attempt < 5; attempt++ )
			{
				// Each retry restarts the whole batch from the first item, since the rollback in
				// finally discards the rows inserted by the failed attempt.
				FbTransaction transaction = null;

				try
				{
					transaction = connection.BeginTransaction( IsolationLevel.ReadUncommitted );

					insertCodeTrace.Transaction = transaction;
					insertDuration.Transaction = transaction;


					foreach ( ProcessedData item in data )
					{
						// Items that are not combined events are skipped; PreFilter only passes
						// combined events on.
						CombinedCodeProfilingEvent profilerEvent = item.Data as CombinedCodeProfilingEvent;
						
						if ( profilerEvent != null )
						{
							string stackTraceHash = CodeProfilerDataStore.GetHash(profilerEvent.StackTrace);

							// main insert statement
							insertCodeTrace.Parameters[ "@RowID" ].Value = item.RowID;
							// "B" formats the Guid in braces, and the same format is used for the
							// duration rows and ParentEntryID so they match.
							insertCodeTrace.Parameters[ "@EntryID" ].Value = profilerEvent.EventID.ToString( "B" );
							insertCodeTrace.Parameters[ "@MethodName" ].Value = profilerEvent.MethodName;
							insertCodeTrace.Parameters[ "@StartTime" ].Value = profilerEvent.StartTime;
							insertCodeTrace.Parameters[ "@StackTraceHash" ].Value = stackTraceHash;
							insertCodeTrace.Parameters[ "@Category" ].Value = profilerEvent.Category;
							insertCodeTrace.Parameters[ "@SubCategory" ].Value = profilerEvent.SubCategory;
							insertCodeTrace.Parameters[ "@AppDomainName" ].Value = profilerEvent.AppDomainName;
							insertCodeTrace.Parameters[ "@ThreadID" ].Value = profilerEvent.ThreadID;
							insertCodeTrace.Parameters[ "@UserName" ].Value = profilerEvent.UserName;
							insertCodeTrace.Parameters[ "@ProcessName" ].Value = profilerEvent.ProcessName;
							insertCodeTrace.Parameters[ "@Parameters" ].Value = profilerEvent.Parameters;
							insertCodeTrace.Parameters[ "@CallDepth" ].Value = profilerEvent.CallDepth;
							insertCodeTrace.Parameters[ "@ParentEntryID" ].Value = profilerEvent.ParentEventID.ToString( "B" );
							insertCodeTrace.Parameters[ "@StartTimeTicks" ].Value = profilerEvent.StartTime.Ticks;


							insertCodeTrace.ExecuteNonQuery();






							// check if we've already written this stack trace to the database.
							// we can assume that if it's written in the Db that it's also in 
							// this hashtable.  We can't assume the reverse of this statement.
							// It may be in the Db already, but we haven't checked the Db yet.
							bool notExists;

							// Locking makes the check and the add one step, so two threads with
							// the same hash cannot both schedule it.
							lock ( this.stackTraceHashes.SyncRoot )
							{
								notExists = !this.stackTraceHashes.Contains( stackTraceHash );

								if ( notExists )
								{
									this.stackTraceHashes[ stackTraceHash ] = stackTraceHash;

									// we plan to add this stack trace to the Db.
									pendingStackTraces[ stackTraceHash ] = profilerEvent.StackTrace;
								}
							}


	
							// One row per duration, all sharing this event's EntryID; this
							// includes the total stored under the empty name by PreFilter.
							foreach ( DictionaryEntry entry in profilerEvent.Durations )
							{
								string name = (string)entry.Key;
								SubOperationData duration = (SubOperationData)entry.Value;

								insertDuration.Parameters[ "@EntryID" ].Value = profilerEvent.EventID.ToString( "B" );
								insertDuration.Parameters[ "@SubOperation" ].Value = name;
								insertDuration.Parameters[ "@Duration" ].Value = duration.OperationDuration;
								insertDuration.Parameters[ "@SubOperationCount" ].Value = duration.OperationCount;
								insertDuration.ExecuteNonQuery();
							}

						}
					}


					// Clearing the reference keeps the finally block from rolling back a committed
					// transaction.
					transaction.Commit();
					transaction = null;

					// Success leaves the loop. After five FbExceptions the last one is raised and
					// the batch is left unsaved.
					break;
				}
				catch ( FbException )
				{
					// if this was a deadlock, try again.
					if ( attempt >= 4 )
					{
						// On the fifth failure the Firebird exception propagates to the caller.
						throw;
					}
				}
				catch 
				{
					// Non-Firebird exceptions are not retried and propagate at once.
					throw;
				}
				finally
				{
					try 
					{
						if ( transaction != null )
						{
							// Reached only when an exception occurred before Commit; rollback
							// errors are ignored so they cannot hide the original exception.
							transaction.Rollback();
						}
					}
					catch 
					{
						//totally eat all errors here
					}
				}
			}




			// insert any new stack trace we found
			for (int attempt = 0; attempt < 5; attempt++)
			{
				// Same retry pattern as the first phase; with no pending traces it commits an
				// empty transaction.
				FbTransaction transaction = null;

				try
				{

					transaction = connection.BeginTransaction(IsolationLevel.ReadUncommitted);

					insertStack.Transaction = transaction;

					foreach (DictionaryEntry entry in pendingStackTraces)
					{
						string stackTraceHash = (string)entry.Key;
						string stackTrace = (string)entry.Value;

						
						insertStack.Parameters[ "@StackTraceHash" ].Value = stackTraceHash;
						insertStack.Parameters[ "@StackTrace" ].Value = stackTrace;
						insertStack.ExecuteNonQuery();
					}

					transaction.Commit();
					transaction = null;

					break;
				}
				catch ( FbException )
				{
					// if this was a deadlock, try again.
				}
				catch 
				{
					throw;
				}
				finally
				{
					try
					{
						if (transaction != null)
						{
							transaction.Rollback();
						}
					}
					catch
					{
						//totally eat all errors here
					}
				}
			}

		}


		/// <summary>
		/// Save only the method-level events to the database,
		/// throw out all the side events that we don't care about.
		/// Also combine each start event with its matching stop
		/// event into a single combined event.
		/// </summary>
		protected override ProcessedData PreFilter(ProcessedData data, object threadData)
		{
			// The base filter runs first; a null result means the item is dropped.
			data = base.PreFilter( data, threadData );

			if ( data == null )
			{
				return null;
			}


			if ( data.Data is StartProfilingEvent )
			{
				StartProfilingEvent profilerEvent = (StartProfilingEvent)data.Data;

				// A later start with the same ProfilerId replaces the earlier one. Returning null
				// means nothing is stored until the stop arrives.
				this.pendingEvents[ profilerEvent.ProfilerId ] = profilerEvent;
				
				return null;
			}


			else if ( data.Data is StopProfilingEvent )
			{
				StopProfilingEvent profilerEvent = (StopProfilingEvent)data.Data;

				// The Hashtable indexer yields null for an unknown key, so a stop with no recorded
				// start ends up in the null check below.
				StartProfilingEvent startEvent = (StartProfilingEvent)this.pendingEvents[ profilerEvent.ProfilerId ];

				// Removed before the checks below, so filtered or unmatched stops never leave
				// stale entries.
				this.pendingEvents.Remove( profilerEvent.ProfilerId );


				if ( startEvent == null )
				{
					return null;
				}

				// Example: with a filter of 5 and a duration of 3, the event is dropped; with the
				// filter at -1 nothing is dropped here.
				if ((this.durationFilter > -1) && (profilerEvent.Duration < this.durationFilter))
				{
					return null;
				}


				// Identity, context and timing come from the start event; the function parameters
				// come from the stop event, flattened to a string.
				CombinedCodeProfilingEvent profilerData = new CombinedCodeProfilingEvent(
					startEvent.ProfilerId, startEvent.MethodName, startEvent.Category, startEvent.Subcategory,
					startEvent.StackTrace,
					CodeProfilerDataStore.ConvertToString(string.Empty, profilerEvent.FunctionParameters),
					startEvent.AppDomainName, startEvent.ThreadID, startEvent.ProcessName, startEvent.UserName,
					startEvent.StartDate, startEvent.CallDepth, startEvent.ParentProfilerId);

				// The overall duration is stored under the empty name with a count of 0, next to
				// the named sub-operations.
				profilerData.AddDuration(string.Empty, profilerEvent.Duration, 0);
					
				if (profilerEvent.SubOperationDurations != null && profilerEvent.SubOperationDurations.Count > 0)
				{
					foreach (DictionaryEntry duration in profilerEvent.SubOperationDurations)
					{
						string name = (string)duration.Key;
						SubOperationData value = (SubOperationData)duration.Value;

						profilerData.AddDuration(name, value.OperationDuration, value.OperationCount);
					}
				}

				// Keeps the original RowID so the combined event is tracked under the position of
				// its stop event.
				return new ProcessedData( data.RowID, profilerData);
			}


			// Event types other than start and stop are discarded.
			return null;
		}


		/// <summary>
		/// Set to filter the code profiling events prior to inserting
		/// the data into the database.  If events are less than the
		/// given duration, they will be cut out of the stored profiling
		/// sessions.  But assuming you choose a reasonable value, the
		/// data is probably useless anyway because an event less that
		/// the given duration is most likely not an important event.
		/// </summary>
		public double DurationFilter
		{
			get { return this.durationFilter; }
			set { this.durationFilter = value; }
		}


		/// <summary>
		/// Never reports an item as present, so every prefiltered item goes to InsertBatch.
		/// </summary>
		protected override bool AlreadyInserted( ProcessedData data )
		{
			return false;
		}


		/// <summary>
		/// Per-thread state created by CreateThreadLocalData: one connection plus its commands,
		/// stored under string keys.
		/// </summary>
		protected class ThreadLocalData
		{
			private FbConnection connection;
			private IDictionary commands = new Hashtable();


			public ThreadLocalData( FbConnection connection )
			{
				this.connection = connection;
			}


			public FbConnection Connection
			{
				get { return this.connection; }
			}


			public IDictionary Commands
			{
				get { return this.commands; }
			}
		}
	}
}
