/*
 * Imports a SQL profiler buffer file into a Firebird data store. ReadBufferFileHeader takes the
 * protocol version from the header, and ReadItem passes it to each raw read. ReadItem pairs every
 * start event with its end event by operation ID and applies the duration, error and substring
 * filters. CreateThreadLocalData opens a connection and prepares three stored-procedure commands
 * for each thread-local data object. InsertBatch uses them to write trace rows, code-block
 * references and new stack traces in three separate transactions. Run holds a lock on the store's
 * write connection for the whole import and refreshes the store's count at the end.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using Brareza.Profiling;
using FirebirdSql.Data.FirebirdClient;
using System.Data;

namespace Brareza.Profiling.SQLProfiling
{

	public class FbFastInserter : FastInserter
	{
		/// <summary>
		/// Per-thread state: one connection plus its prepared commands, looked up by the names
		/// "InsertSqlTrace", "InsertSqlTraceStack" and "InsertRef".
		/// </summary>
		protected class ThreadLocalData
		{
			private FbConnection connection;
			private IDictionary commands = new Hashtable();

			public ThreadLocalData(FbConnection connection)
			{
				this.connection = connection;
			}

			public FbConnection Connection
			{
				get { return connection; }
			}

			public IDictionary Commands
			{
				get { return commands; }
			}
		}

		const string BufferHeader = "SQL";
		FbDataStoreSql dataStore;  
		int protocolVersion;
		string substringFilter;
		bool captureOnlyErrors;
		/// <summary>
		/// Hashes of stack traces already queued for insertion, shared under its SyncRoot lock, so
		/// each distinct stack trace is written once per inserter.
		/// </summary>
		Hashtable stackTraceHashes = new Hashtable();
		/// <summary>
		/// A negative value turns the duration filter off.
		/// </summary>
		double durationFilter = -1;

		public FbFastInserter(string sourceFile, FbDataStoreSql dataStore) : base(sourceFile)
		{
			this.dataStore = dataStore;
		}

		public FbFastInserter(BinaryReader reader, FbDataStoreSql dataStore) : base(reader)
		{
			this.dataStore = dataStore;
		}

		protected FbDataStoreSql DataStore
		{
			get { return dataStore; }
		}

		protected override void Initialize()
		{
			// Empties the store and its cache so the import starts from nothing.
			dataStore.Clear();
			dataStore.ClearCache();
		}

		protected override object CreateThreadLocalData()
		{
			// The command parameters start as null placeholders and InsertBatch fills their values
			// by name, so the parameter names here must match those set there.
			FbConnection con = dataStore.CreateConnection();
			if (con.State != ConnectionState.Open)
				con.Open();
			FbCommand insertCommand = con.CreateCommand();
			FbCommand insertStackCommand = con.CreateCommand();
			FbCommand insertCodeMappingCommand = con.CreateCommand();
			
			insertCommand.CommandText = "Prf_spFIInsertSqlTrace";
			insertCommand.CommandType = CommandType.StoredProcedure;
			insertCommand.Parameters.AddWithValue("@RowID", null);
			insertCommand.Parameters.AddWithValue("@EntryID", null);
			insertCommand.Parameters.AddWithValue("@CommandText", null);
			insertCommand.Parameters.AddWithValue("@RawCommandText", null);
			insertCommand.Parameters.AddWithValue("@CommandTimeout", null);
			insertCommand.Parameters.AddWithValue("@StackTraceHash", null);
			insertCommand.Parameters.AddWithValue("@StartTime", null);
			insertCommand.Parameters.AddWithValue("@Duration", null);
			insertCommand.Parameters.AddWithValue("@ProcessName", null);
			insertCommand.Parameters.AddWithValue("@ThreadID", null);
			insertCommand.Parameters.AddWithValue("@ErrorCondition", null);
			insertCommand.Parameters.AddWithValue("@TransactionID", null);
			insertCommand.Parameters.AddWithValue("@TopLevel", null);
			insertCommand.Parameters.AddWithValue("@DatabaseName", null);
			insertCommand.Parameters.AddWithValue("@StartTimeTicks", null);

			insertStackCommand.CommandText = "Prf_spInsertSqlStackTrace";
			insertStackCommand.CommandType = CommandType.StoredProcedure;
			insertStackCommand.Parameters.AddWithValue("@StackTraceHash", null);
			insertStackCommand.Parameters.AddWithValue("@StackTrace", null);

			insertCodeMappingCommand.CommandText = "Prf_spInsertRef";
			insertCodeMappingCommand.CommandType = CommandType.StoredProcedure;
			insertCodeMappingCommand.Parameters.AddWithValue("@SqlEntryID", null);
			insertCodeMappingCommand.Parameters.AddWithValue("@CodeEntryID", null);
			insertCodeMappingCommand.Parameters.AddWithValue("@Depth", null);

			ThreadLocalData data = new ThreadLocalData(con);
			data.Commands["InsertSqlTrace"] = insertCommand;
			data.Commands["InsertSqlTraceStack"] = insertStackCommand;
			data.Commands["InsertRef"] = insertCodeMappingCommand;
			return data;
		}

		protected override void DestroyThreadLocalData(object threadData)
		{
			// Cleanup errors are swallowed so tearing down one thread's resources cannot throw.
			if (threadData == null)
				return;
			try
			{
				ThreadLocalData data = (ThreadLocalData) threadData;
				((FbCommand) data.Commands["InsertSqlTrace"]).Dispose();
				((FbCommand) data.Commands["InsertSqlTraceStack"]).Dispose();
				((FbCommand) data.Commands["InsertRef"]).Dispose();
				data.Connection.Close();
			}
			catch
			{
			}
		}

		public override void Run(ImportBufferProgressCallback callback)
		{
			FbConnection writeConnection = dataStore.WriteConnection;
			// Holding the write connection's monitor keeps out other code that locks the same
			// object for the whole import. UpdateCount runs in finally with its errors ignored, so
			// the lock is always released.
			Monitor.Enter(writeConnection);
			try
			{
				base.Run (callback);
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

				Monitor.Exit(writeConnection);
			}
		}

		/// <summary>
		/// Start events still waiting for their end event, keyed by operation ID and guarded by
		/// SyncRoot.
		/// </summary>
		Hashtable pendingEvents = new Hashtable();

		SqlTransactionTracker transactionTracker = new SqlTransactionTracker();

		protected override ProfilerData ReadItem(BinaryReader reader)
		{
			try
			{
				// Loops until one paired event passes every filter; a null read means the end of
				// the stream, and any exception also ends reading by returning null.
				while (true)
				{
					ProfilerData rawData = SqlProfilerData.Read(reader, protocolVersion);
					if (rawData == null)
						return null;
					// Start events are only parked; nothing is returned until the matching end
					// event arrives.
					if (rawData is StartOperationEvent)
					{
						StartOperationEvent start = (StartOperationEvent) rawData;
						lock (pendingEvents.SyncRoot)
						{
							pendingEvents[start.OperationID] = start;
						}
						continue;
					}
					else
					{
						if (rawData is EndOperationEvent)
						{
							EndOperationEvent end = (EndOperationEvent) rawData;
							StartOperationEvent start;

							lock (pendingEvents.SyncRoot)
							{
								// The start entry is removed even when the pair is later filtered
								// out, so a filtered pair leaves nothing behind; an end event with
								// no stored start is dropped.
								start = (StartOperationEvent) pendingEvents[end.OperationID];
								pendingEvents.Remove(end.OperationID);
							}

							if (start != null)
							{
								if (durationFilter > -1)
								{
									// With DurationFilter 100, an event lasting 40 is skipped and
									// one lasting 100 is kept.
									if (end.Duration < durationFilter)
										continue;
								}
								
								if (captureOnlyErrors)
								{
									// An error is a non-empty ErrorCondition that does not start
									// with "Return Value"; such return-value entries are not
									// treated as errors.
									bool error = end.ErrorCondition != null && end.ErrorCondition.Length > 0 && !end.ErrorCondition.StartsWith("Return Value");
									if (!error)
									continue;
								}

								CombinedSqlProfilingEvent data;
								
								data = new CombinedSqlProfilingEvent(start.OperationID, 
									start.CommandText, 
									start.RawCommandText, 
									start.CommandTimeout, 
									start.StackTrace, 
									start.StartTime, 
									start.ProcessName, 
									start.ThreadID, 
									start.CodeBlocks, 
									end.Duration, 
									end.ErrorCondition, 
									string.Empty, start.DatabaseName);
								
								// Transactions are tracked before the substring filter, so events
								// hidden by that filter still feed the tracker.
								transactionTracker.TrackTransactions(data);

								if (substringFilter == null || data.ContainsSubstring(substringFilter))
								{
									return data;
								}
							}
						}
					}
				}
			}
			catch
			{
				return null;
			}
		}

		protected override void ReadBufferFileHeader(System.IO.BinaryReader reader)
		{
			// A bare "SQL" header means protocol 0; a header like "SQL:3" gives protocol 3 from
			// the text after the last colon. Any other header, or a version that does not parse,
			// throws.
			string header = reader.ReadString();
			if (header == BufferHeader)
			{
				protocolVersion = 0;
				return;
			}
			if (header.StartsWith(BufferHeader))
			{
				try
				{
					int index = header.LastIndexOf(':');
					if (index >= 0)
					{
						protocolVersion = int.Parse(header.Substring(index+1));
						return;
					}
				}
				catch
				{
				}
			}
			throw new Exception("Corrupt buffer file.");
		}

		Hashtable topLevelIndexes = new Hashtable();

		protected override void InsertBatch(IList data, object threadData)
		{
			FbConnection con = ((ThreadLocalData) threadData).Connection;
			FbCommand insertCommand = (FbCommand) ((ThreadLocalData) threadData).Commands["InsertSqlTrace"];
			FbCommand insertStackCommand = (FbCommand) ((ThreadLocalData) threadData).Commands["InsertSqlTraceStack"];
			FbCommand insertCodeMappingCommand = (FbCommand) ((ThreadLocalData) threadData).Commands["InsertRef"];

			// These tables live outside the retry loops, so stack traces and code blocks gathered
			// in a failed attempt are kept for the later phases, even though their hashes are
			// already marked in stackTraceHashes.
			Hashtable stackTraces = new Hashtable();
			Hashtable codeBlocks = new Hashtable();

			// After five failed attempts the last FbException is rethrown after rollback; other
			// exceptions are rethrown after rollback.
			for (int retry = 0; retry < 5; retry++)
			{
				FbTransaction transaction = null;
				try
				{
					// Phase one writes every trace row of the batch in one transaction; a failed
					// attempt is rolled back in finally and the whole batch is sent again.
					transaction = con.BeginTransaction(IsolationLevel.ReadUncommitted);
					insertCommand.Transaction = transaction;
					insertCodeMappingCommand.Transaction = transaction;

					foreach (ProcessedData rcdata in data)
					{
						CombinedSqlProfilingEvent d = rcdata.Data as CombinedSqlProfilingEvent;
						if (d != null)
						{
							string hash = SqlProfilerDataStore.GetHash(d.StackTrace);

							insertCommand.Parameters["@RowID"].Value = rcdata.RowID;
							// The "B" format gives the braced GUID form, the same form used for
							// the code-mapping IDs below.
							insertCommand.Parameters["@EntryID"].Value = d.OperationID.ToString("B");
							insertCommand.Parameters["@CommandText"].Value = d.CommandText;
							insertCommand.Parameters["@RawCommandText"].Value = d.RawCommandText;
							insertCommand.Parameters["@CommandTimeout"].Value = d.CommandTimeout;
							insertCommand.Parameters["@StackTraceHash"].Value = hash;
							insertCommand.Parameters["@StartTime"].Value = d.StartTime;
							insertCommand.Parameters["@Duration"].Value = d.Duration;
							insertCommand.Parameters["@ProcessName"].Value = d.ProcessName;
							insertCommand.Parameters["@ThreadID"].Value = d.ThreadID;
							insertCommand.Parameters["@ErrorCondition"].Value = d.ErrorCondition;
							insertCommand.Parameters["@TransactionID"].Value = d.TransactionID == null ? string.Empty : d.TransactionID;
							// An event with no enclosing code blocks is stored as top level.
							insertCommand.Parameters["@TopLevel"].Value = d.CodeBlocks == null || d.CodeBlocks.Length == 0;
							insertCommand.Parameters["@DatabaseName"].Value = d.DatabaseName;
							insertCommand.Parameters["@StartTimeTicks"].Value = d.StartTime.Ticks;

							insertCommand.ExecuteNonQuery();

							lock (stackTraceHashes.SyncRoot)
							{
								// Only the first thread to see a hash queues its stack trace, so
								// phase three inserts each trace once.
								if (!stackTraceHashes.Contains(hash))
								{
									stackTraceHashes[hash] = hash;
									stackTraces[hash] = d.StackTrace;
								}
							}

							if (d.CodeBlocks != null && d.CodeBlocks.Length > 0)
							{
								codeBlocks[d.OperationID] = d.CodeBlocks;
							}
						}
					}

					transaction.Commit();
					// Nulling the transaction after commit keeps the finally block from rolling it
					// back.
					transaction = null;
					break;
				}
				catch (FbException)
				{
					if (retry == 4)
						throw;
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					try
					{
						if (transaction != null)
							transaction.Rollback();
					}
					catch
					{
					}
				}
			}

			for (int retry = 0; retry < 5; retry++)
			{
				FbTransaction transaction = null;
				try
				{
					// Phase two writes one reference row per code block, with Depth as its
					// position: blocks {A, B} for one SQL entry give rows at depth 0 and 1. After
					// five FbException failures this loop ends without rethrowing and the import
					// goes on.
					transaction = con.BeginTransaction(IsolationLevel.ReadUncommitted);
					insertCodeMappingCommand.Transaction = transaction;

					foreach (System.Collections.DictionaryEntry de in codeBlocks)
					{
						Guid sqlID = (Guid) de.Key;
						Guid[] codeIDs = (Guid[]) de.Value;
						insertCodeMappingCommand.Parameters["@SqlEntryID"].Value = sqlID.ToString("B");
						for (int i = 0; i < codeIDs.Length; i++)
						{
							insertCodeMappingCommand.Parameters["@CodeEntryID"].Value = codeIDs[i].ToString("B");
							insertCodeMappingCommand.Parameters["@Depth"].Value = i;
							insertCodeMappingCommand.ExecuteNonQuery();
						}
					}

					transaction.Commit();
					transaction = null;
					break;
				}
				catch (FbException)
				{
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					try
					{
						if (transaction != null)
							transaction.Rollback();
					}
					catch
					{
					}
				}
			}

			for (int retry = 0; retry < 5; retry++)
			{
				FbTransaction transaction = null;
				try
				{
					// Phase three stores each newly seen stack trace under its hash; like phase
					// two, it gives up silently after five FbException failures.
					transaction = con.BeginTransaction(IsolationLevel.ReadUncommitted);
					insertStackCommand.Transaction = transaction;

					foreach (System.Collections.DictionaryEntry de in stackTraces)
					{
						string hash = (string) de.Key;
						string stackTrace = (string) de.Value;
						insertStackCommand.Parameters["@StackTraceHash"].Value = hash;
						insertStackCommand.Parameters["@StackTrace"].Value = stackTrace;
						insertStackCommand.ExecuteNonQuery();
					}

					transaction.Commit();
					transaction = null;
					break;
				}
				catch (FbException)
				{
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					try
					{
						if (transaction != null)
							transaction.Rollback();
					}
					catch
					{
					}
				}
			}
		}
		protected override FastInserter.ProcessedData PreFilter(FastInserter.ProcessedData data, object threadData)
		{
			ProcessedData pdata = base.PreFilter (data, threadData);

			return pdata;
		}

		public string SubstringFilter
		{
			get { return substringFilter; }
			set { substringFilter = value; }
		}

		public double DurationFilter
		{
			get { return durationFilter; }
			set { durationFilter = value; }
		}

		public bool CaptureOnlyErrors
		{
			get { return captureOnlyErrors; }
			set { captureOnlyErrors = value; }
		}

		protected override bool AlreadyInserted(FastInserter.ProcessedData data)
		{
			// Always reports false, so no item is treated as already inserted.
			return false;
		}
	}
}
