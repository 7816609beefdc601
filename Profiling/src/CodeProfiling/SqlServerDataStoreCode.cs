/*
 * Stores code-profiling events in SQL Server and reads them back for the base class's cache, with
 * one connection for writes and another for reads. Connect opens both connections, prepares the
 * reusable commands, creates or upgrades the schema and loads the entry count from
 * Prf_Configuration, and it has to finish before any insert or read. Insert turns start,
 * parameter-update and stop events into rows of Prf_CodeTrace, Prf_CodeStackTraces and
 * Prf_CodeDurationTrace inside one transaction, then invalidates the cached rows it changed. Reads
 * map a zero-based index to a RowID one higher, join each entry to its stack trace text and attach
 * its duration rows. Each connection object also serves as the lock around the commands and
 * transactions that run on it.
 */
using System;

using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Brareza.Profiling.Support;

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// SQL Server data store for code profiling data.
	/// </summary>
	public class SqlServerDataStoreCode : CodeProfilerDataStore
	{
		#region Sql

		/// <summary>
		/// Batch that yields 1 only when all of these exist: the three trace tables,
		/// Prf_Configuration, the row-ID procedure, and a bigint StartTimeTicks column on
		/// Prf_CodeTrace. It yields 0 when any one is missing, and InitializeDatabase reads this
		/// scalar to decide whether the schema can be left alone.
		/// </summary>
		private const string SqlSchemaApplied = @"
			if 
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeDurationTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeStackTraces]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_Configuration]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextCodeRowID]') ) or
                not exists (select 1 from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=N'Prf_CodeTrace' and COLUMN_NAME=N'StartTimeTicks' and DATA_TYPE=N'bigint')
						
				select 0;
			else
				select 1;
			";

		/// <summary>
		/// Rebuilds the trace schema from scratch: the three trace tables and the procedure are
		/// dropped if present and recreated empty, so existing profiling data is lost.
		/// Prf_Configuration is kept because it may hold rows for other categories; it is only
		/// created when absent, and its 'Code' row is inserted or reset to 0 so row numbering
		/// restarts at 1. The index name Prf_IEntryID appears on two tables, which SQL Server
		/// allows because index names are scoped per table.
		/// </summary>
		private const string SqlSchema = @"
			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_CodeTrace;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeDurationTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_CodeDurationTrace;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_CodeStackTraces]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_CodeStackTraces;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextCodeRowID]'))
				DROP PROCEDURE dbo.Prf_spNextCodeRowID;

			CREATE TABLE dbo.Prf_CodeTrace (
				RowID int PRIMARY KEY NOT NULL , 
				EntryID uniqueidentifier unique NOT NULL ,
				MethodName ntext NOT NULL ,
				StartTime datetime NOT NULL ,
				StackTraceHash char (40) NULL ,
				Category nvarchar (256) NOT NULL ,
				SubCategory nvarchar (256) NOT NULL ,
				AppDomainName nvarchar (256) NOT NULL ,
				ThreadID int NOT NULL ,
				UserName nvarchar (128) NOT NULL ,
				ProcessName nvarchar (128) NOT NULL ,
				Parameters ntext NOT NULL ,
				CallDepth int NOT NULL ,
				ParentEntryID uniqueidentifier NOT NULL ,
                StartTimeTicks bigint NOT NULL
			);

			CREATE INDEX Prf_IEntryID ON dbo.Prf_CodeTrace ( EntryID );
			CREATE INDEX Prf_IParentEntryID ON dbo.Prf_CodeTrace ( ParentEntryID );

			CREATE TABLE dbo.Prf_CodeDurationTrace (
				EntryID uniqueidentifier NOT NULL ,
				SubOperation nvarchar (128) NOT NULL ,
				Duration float NOT NULL ,
				SubOperationCount int NOT NULL ,
				PRIMARY KEY ( EntryID, SubOperation )
			);

			CREATE INDEX Prf_IEntryID ON dbo.Prf_CodeDurationTrace ( EntryID );

			CREATE TABLE dbo.Prf_CodeStackTraces (
				Hash char (40) PRIMARY KEY NOT NULL ,
				StackTrace ntext NOT NULL 
			);

			if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_Configuration]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
			begin
				CREATE TABLE dbo.Prf_Configuration (
					Category varchar (32) PRIMARY KEY NOT NULL ,
					CurrRowID int NOT NULL 
				);
				INSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('Code', 0);
			end
			else
			begin
				if not exists ( select top 1 * from dbo.Prf_Configuration where Category = 'Code' )
					INSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('Code', 0);
				else
					UPDATE dbo.Prf_Configuration SET CurrRowID=0 WHERE Category='Code';
			end;
			";

		/// <summary>
		/// Each statement runs alone after SqlSchema, since CREATE PROC has to be the only
		/// statement in its batch. The procedure hands out row IDs: it reads CurrRowID for 'Code',
		/// adds one, stores the result back and returns it, so with CurrRowID at 41 the next
		/// inserted entry gets RowID 42.
		/// </summary>
		private static readonly string[] SqlSchemaProcsAndFunctions = new string[] {// remove CRLF to work around sql tool bug
@"CREATE PROC dbo.[Prf_spNextCodeRowID]
			AS
			BEGIN

			DECLARE @nextRowID int
			SELECT @nextRowID = (SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'Code')

			SET @nextRowID = @nextRowID + 1;

			UPDATE Prf_Configuration SET CurrRowID = @nextRowID WHERE Category = 'Code'

			RETURN (@nextRowID)
			END"};

		/// <summary>
		/// Range query template whose {0} is filled with a comma-separated RowID list. The inner
		/// join drops any entry whose StackTraceHash has no Prf_CodeStackTraces row, so fewer rows
		/// than requested can come back. The readers index columns 0 through 12 by position in this
		/// order, and Retrieve rewrites the exact text "WHERE a.RowID IN", so both must stay
		/// unchanged.
		/// </summary>
		private const string SelectCodeTrace =
			"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID " +
				"FROM Prf_CodeTrace a " +
				"JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash " +
				"WHERE a.RowID IN ({0}) ORDER BY a.RowID";

		private const string SelectChildrenCodeTrace =
			"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID " +
				"FROM Prf_CodeTrace a " +
				"JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash " +
				"WHERE a.ParentEntryID=@EntryID ORDER BY a.RowID";

		private const string SelectParentCodeTrace =
			"SELECT TOP 1 a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID " +
				"FROM Prf_CodeTrace a " +
				"JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash " +
				"WHERE a.EntryID IN (SELECT ParentEntryID FROM Prf_CodeTrace c WHERE c.EntryID=@EntryID)";

		/// <summary>
		/// {0} takes a quoted, comma-separated list of EntryID GUIDs. SELECT * relies on the
		/// SqlSchema column order EntryID, SubOperation, Duration, SubOperationCount, which the
		/// readers index by position.
		/// </summary>
		private const string SelectDurationTrace =
			"SELECT * FROM Prf_CodeDurationTrace WHERE EntryID IN ({0})";

		/// <summary>
		/// Returns the RowID and Parameters text for one EntryID; findCommand runs it on the read
		/// connection and locateCommand on the write connection.
		/// </summary>
		private const string FindCodeTrace =
			"SELECT TOP 1 RowID, Parameters FROM Prf_CodeTrace WHERE EntryID=@EntryID";

		/// <summary>
		/// Overwrites the stored parameters and returns the RowID in the same round trip. When no
		/// row has that EntryID the SELECT returns no rows, which UpdateExisting turns into -1.
		/// </summary>
		private const string UpdateCodeTrace =
			"UPDATE Prf_CodeTrace SET Parameters=@Parameters WHERE EntryID=@EntryID; SELECT TOP 1 RowID FROM Prf_CodeTrace WHERE EntryID=@EntryID";

		/// <summary>
		/// Inserts a trace entry only when its EntryID is new, takes its RowID from
		/// Prf_spNextCodeRowID and returns that RowID. A duplicate EntryID returns 0 and uses up no
		/// row ID; InsertInternal counts only nonzero results as new entries.
		/// </summary>
		private const string InsertCodeTrace =
			"IF NOT EXISTS( " +
				"SELECT 1 FROM Prf_CodeTrace WHERE EntryID=@EntryID " +
			") " +
			"BEGIN " +
				"DECLARE @RowID INT; " +
				"EXECUTE @RowID = Prf_spNextCodeRowID; " +
				"INSERT INTO Prf_CodeTrace " +
					"(RowID, EntryID, MethodName, StartTime, StackTraceHash, Category, SubCategory, AppDomainName, ThreadID, UserName, ProcessName, Parameters, CallDepth, ParentEntryID, StartTimeTicks) " +
				"VALUES " +
					"(@RowID, @EntryID, @MethodName, @StartTime, @StackTraceHash, @Category, @SubCategory, @AppDomainName, @ThreadID, @UserName, @ProcessName, @Parameters, @CallDepth, @ParentEntryID, @StartTimeTicks); " +
				"SELECT @RowID; " +
			"END " +
			"ELSE " +
				"SELECT 0;";

		/// <summary>
		/// Stores each stack trace text once, keyed by its hash. A hash that is already present is
		/// left untouched, so repeating the insert does no harm.
		/// </summary>
		private const string InsertCodeTraceStack =
			"IF NOT EXISTS( " +
				"SELECT 1 FROM Prf_CodeStackTraces WHERE Hash=@StackTraceHash " +
			") " +
				"INSERT INTO Prf_CodeStackTraces " +
					"(Hash, StackTrace) " +
				"VALUES " +
				"(@StackTraceHash, @StackTrace)";

		/// <summary>
		/// Adds a duration row only when the (EntryID, SubOperation) pair is not yet stored and the
		/// trace entry itself exists. A repeated stop event, or a stop for an unknown entry,
		/// therefore inserts nothing instead of breaking the primary key.
		/// </summary>
		private const string InsertDurationTrace =
			"IF NOT EXISTS( " +
				"SELECT 1 FROM Prf_CodeDurationTrace WHERE EntryID=@EntryID AND SubOperation=@SubOperation " +
			") AND EXISTS( " +
				"SELECT 1 FROM Prf_CodeTrace WHERE EntryID=@EntryID " +
			") " +
				"INSERT INTO Prf_CodeDurationTrace " +
					"(EntryID, SubOperation, Duration,SubOperationCount) " +
				"VALUES " +
				"(@EntryID, @SubOperation, @Duration,@SubOperationCount)";

		/// <summary>
		/// Drops the trace tables outright and resets the 'Code' counter without recreating
		/// anything. Clear therefore has to run InitializeDatabase afterwards, before the tables
		/// are used again.
		/// </summary>
		private const string ClearCodeTrace =
			"DROP TABLE Prf_CodeTrace; " +
			"DROP TABLE Prf_CodeDurationTrace; " +
			"DROP TABLE Prf_CodeStackTraces; " +
			"UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'Code'";

		#endregion

		/// <summary>
		/// Hashes whose stack traces this instance has already written, used as a set with the hash
		/// as both key and value. Hashes found here skip the stack trace insert. It has to be
		/// emptied whenever the database loses those rows, which is why both Clear and a
		/// rolled-back insert clear it.
		/// </summary>
		private Hashtable stackTraces = new Hashtable();

		/// <summary>
		/// Reads and writes use separate connections. Each connection object is also the lock that
		/// serializes the commands and transactions run on it.
		/// </summary>
		private SqlConnection readConnection;
		private SqlConnection writeConnection;

		/// <summary>
		/// Prepared write commands, created by CreateWriteCommands on writeConnection with
		/// placeholder parameters whose values are set before each run. Connect disposes and
		/// rebuilds them.
		/// </summary>
		private SqlCommand entryCommand;
		private SqlCommand stackTraceEntryCommand;
		private SqlCommand durationCommand;
		private SqlCommand clearCommand;
		private SqlCommand locateCommand;

		/// <summary>
		/// Prepared read commands bound to readConnection. The shown code uses them only while
		/// holding the readConnection lock.
		/// </summary>
		private SqlCommand findCommand;
		private SqlCommand updateCommand;
		private SqlCommand childrenCommand;
		private SqlCommand parentCommand;

		/// <summary>
		/// Receives the number of events after each InsertInternal call that has data and completes
		/// without an exception.
		/// </summary>
		private RateTracker rateTracker;

        /// <summary>
        /// Connect throws when the database cannot be reached, so construction fails. Connect runs
        /// before Cache is assigned and calls UpdateCount while Cache is still null, which is why
        /// UpdateCount checks Cache before clearing it.
        /// </summary>
        public SqlServerDataStoreCode()
		{
            rateTracker = new RateTracker(typeof(SqlServerDataStoreCode));
			rateTracker.Reset();

			Connect();

			Cache = new ProfilerDataStoreCache((ICachingProfilerDataStore)this);
		}

		/// <summary>
		/// Connect replaces both connection objects, so a reference taken earlier can point to a
		/// disposed connection.
		/// </summary>
		public SqlConnection ReadConnection { get { return readConnection; } }
		public SqlConnection WriteConnection { get { return writeConnection; } }

		/// <summary>
		/// Tears down any previous connections and their commands, then builds fresh ones. Both
		/// connections have to be open before the commands are created and InitializeDatabase runs,
		/// because schema checks use the read connection and schema changes use the write
		/// connection. Throws when ConnectionSupport.CreateConnection returns null; a failure
		/// inside Open propagates unchanged.
		/// </summary>
		private void Connect()
		{
			if (readConnection != null)
			{
				lock (readConnection)
				{
					DestroyReadCommands();
					// Commands are disposed before their connection, under that connection's lock,
					// so another thread holding the lock is never in the middle of a command when
					// they go away.
					readConnection.Dispose();
				}
			}

			if (writeConnection != null)
			{
				lock (writeConnection)
				{
					DestroyWriteCommands();
					writeConnection.Dispose();
				}
			}

			SqlConnection r = ConnectionSupport.CreateConnection();
			if (r == null)
			{
				throw new Exception("Database unavailable.");
			}

			lock (r)
			{
				readConnection = r;
				if (readConnection.State != ConnectionState.Open)
				{
					readConnection.Open();
				}

				SqlConnection w = ConnectionSupport.CreateConnection();
				if (w == null)
				{
					throw new Exception("Database unavailable.");
				}

				lock (w)
				{
					writeConnection = w;
					if (writeConnection.State != ConnectionState.Open)
					{
						writeConnection.Open();
					}

					CreateReadCommands();
					CreateWriteCommands();

					// The schema is ensured before UpdateCount, which queries Prf_CodeTrace and
					// would fail if that table did not exist yet.
					InitializeDatabase();
					UpdateCount();
				}
			}

			// UpdateCount has already set CurrRowID to the highest stored RowID, so Count ends up
			// at that value; for example it is 250 when rows 1 to 250 exist.
			lock (readConnection)
			{
				using (SqlCommand c = readConnection.CreateCommand())
				{
					c.CommandText = "SELECT CurrRowID FROM Prf_Configuration WHERE Category='Code'";
					SetCount(Convert.ToInt64(c.ExecuteScalar()));
				}
			}
		}

		/// <summary>
		/// Decides how much schema work is needed; if SqlSchemaApplied reports everything present,
		/// nothing happens. Otherwise EnsureLatestSchema runs first, so an older database only
		/// gains the StartTimeTicks column and keeps its data. If that throws, for example because
		/// Prf_CodeTrace is missing, the exception is swallowed and the full SqlSchema rebuild
		/// runs, followed by the procedure scripts. The read lock is taken before the write lock,
		/// as in Clear, and Monitor locks are reentrant, so Clear can call this while already
		/// holding both.
		/// </summary>
		private void InitializeDatabase()
		{
			lock (readConnection)
				lock (writeConnection)
				{
					using (SqlCommand c = readConnection.CreateCommand())
					{
						c.CommandText = SqlSchemaApplied;
						int schemaCreated = Convert.ToInt32(c.ExecuteScalar());
						if (schemaCreated == 1)
							return;

						try
						{
							EnsureLatestSchema(writeConnection);
							return;
						}
						catch
						{ }
					}

					// Reached only when EnsureLatestSchema threw.
					using (SqlCommand c = writeConnection.CreateCommand())
					{
						c.CommandText = SqlSchema;
						c.ExecuteNonQuery();
					}

					// Runs after SqlSchema has dropped any old copy of the procedure, because
					// CREATE PROC fails when the name already exists.
					foreach (string procOrFunc in SqlSchemaProcsAndFunctions)
					{
						using (SqlCommand c = writeConnection.CreateCommand())
						{
							c.CommandText = procOrFunc;
							c.ExecuteNonQuery();
						}
					}
				}
		}


        /// <summary>
        /// Upgrades an existing Prf_CodeTrace in place: if the bigint StartTimeTicks column is
        /// absent, it is added with default 0 and then filled from StartTime in batches. Each batch
        /// reads up to 10000 rows with a RowID above the last one seen, in ascending order. With
        /// rows 1 to 25000 the batches cover 1-10000, 10001-20000 and 20001-25000, and the fourth
        /// query returns nothing and ends the loop. Throws if Prf_CodeTrace does not exist, and
        /// InitializeDatabase catches that before it rebuilds.
        /// </summary>
        private void EnsureLatestSchema(System.Data.SqlClient.SqlConnection writeConnection)
        {
            using (System.Data.SqlClient.SqlCommand c = writeConnection.CreateCommand())
            {
                c.CommandText = "select 1 from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=N'Prf_CodeTrace' and COLUMN_NAME=N'StartTimeTicks' and DATA_TYPE=N'bigint'";
                // ExecuteScalar returns null when the query finds no row, which means the column
                // is absent or is not bigint.
                if (c.ExecuteScalar() != null)
                    return;

                c.CommandText = "ALTER TABLE Prf_CodeTrace ADD StartTimeTicks bigint NOT NULL DEFAULT(0)";
                c.ExecuteNonQuery();

                bool gotSomething = true;
                int prevMax = -1;
                while (gotSomething)
                {
                    gotSomething = false;
                    c.CommandText = string.Format("SELECT TOP 10000 RowID, StartTime FROM Prf_CodeTrace WHERE RowID > {0} ORDER BY RowID ASC", prevMax);

                    System.Collections.Generic.List<int> ids = new System.Collections.Generic.List<int>();
                    System.Collections.Generic.List<System.DateTime> times = new System.Collections.Generic.List<System.DateTime>();

                    // A whole batch of ids and times is collected before any UPDATE runs. The same
                    // command and connection are reused, and a SqlConnection cannot run another
                    // command while a data reader is still open on it unless multiple active
                    // result sets are enabled.
                    using (System.Data.SqlClient.SqlDataReader r = c.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            ids.Add(r.GetInt32(0));
                            times.Add(r.GetDateTime(1));

                            gotSomething = true;
                        }
                    }

                    if (gotSomething)
                    {
                        for (int i = 0; i < ids.Count; i++)
                        {
                            // Stores the same tick count that the readers later pass to new
                            // DateTime(ticks).
                            c.CommandText = string.Format("UPDATE Prf_CodeTrace SET StartTimeTicks={0} WHERE RowID={1}", times[i].Ticks.ToString(), ids[i].ToString());
                            c.ExecuteNonQuery();
                        }

                        // Rows come back ordered by RowID, so the last id is the batch maximum and
                        // the next query resumes after it.
                        prevMax = ids[ids.Count - 1];
                    }
                }
            }
        }
		/// <summary>
		/// Removes all profiling data. The cache lock is taken first, then the read lock, then the
		/// write lock, so no read or insert on either connection runs in between. The drop and the
		/// counter reset commit in one transaction, and only after the commit are Count, the
		/// stack-trace hash set and the cache reset. InitializeDatabase then finds the tables
		/// missing and recreates them through the full SqlSchema script, and UpdateCount sets the
		/// counter from the empty table to 0.
		/// </summary>
		public sealed override void Clear()
		{
            SqlTransaction t;

            lock (Cache.SyncRoot)
            {
                lock (readConnection)
                lock (writeConnection)
                {
                    t = null;

                    try
                    {
                        t = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);

                        clearCommand.Transaction = t;
                        clearCommand.ExecuteNonQuery();

                        t.Commit();
                        t = null;

                        SetCount(0L);
                        stackTraces.Clear();
                        Cache.ClearCache();
                    }
                    finally
                    {
                        // Rolls back only when the commit was not reached. The exception still
                        // propagates, and the reinitialization below is then skipped.
                        if (t != null) t.Rollback();
                    }


                    InitializeDatabase();
                    UpdateCount();
                }
            }
		}

		/// <summary>
		/// A reconnect that leaves the connection closed uses up that attempt without inserting. A
		/// failed InsertInternal rolls back its whole transaction, so the next attempt resends
		/// every event. Repeated starts are then skipped by the EntryID check, and repeated
		/// durations by InsertDurationTrace.
		/// </summary>
		public sealed override void Insert(ICollection data)
		{
			// reconnects if needed, tries to insert, and rethrows after the last failed attempt
			for (int tries = 0; tries < 3; tries++)
			{
				if (writeConnection.State == ConnectionState.Closed)
				{
					try
					{
						Connect();
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());
						if (tries >= 2)
						{
							throw;
						}
					}
				}

                if (writeConnection.State != ConnectionState.Closed)
				{
					try
					{
						InsertInternal(data);
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());

						if (tries >= 2)
						{
							throw;
						}
						else
						{
							continue;
						}
					}

					// Success ends the loop; without this break the same batch would be inserted
					// again on each remaining attempt.
					break;
				}
			}
		}

		/// <summary>
		/// Parameters are added with null values only to declare their names. InsertInternal and
		/// the helper methods assign real values by name before every run, and each SqlParameter
		/// takes its type from the value assigned then.
		/// </summary>
		private void CreateWriteCommands()
		{
			entryCommand = writeConnection.CreateCommand();
			entryCommand.CommandText = InsertCodeTrace;

			entryCommand.Parameters.AddWithValue("@EntryID", null);
			entryCommand.Parameters.AddWithValue("@MethodName", null);
			entryCommand.Parameters.AddWithValue("@StartTime", null);
			entryCommand.Parameters.AddWithValue("@StartTimeTicks", null);
			entryCommand.Parameters.AddWithValue("@StackTraceHash", null);
			entryCommand.Parameters.AddWithValue("@Category", null);
			entryCommand.Parameters.AddWithValue("@SubCategory", null);
			entryCommand.Parameters.AddWithValue("@AppDomainName", null);
			entryCommand.Parameters.AddWithValue("@ThreadID", null);
			entryCommand.Parameters.AddWithValue("@UserName", null);
			entryCommand.Parameters.AddWithValue("@ProcessName", null);
			entryCommand.Parameters.AddWithValue("@Parameters", null);
			entryCommand.Parameters.AddWithValue("@CallDepth", null);
			entryCommand.Parameters.AddWithValue("@ParentEntryID", null);

			stackTraceEntryCommand = writeConnection.CreateCommand();
			stackTraceEntryCommand.CommandText = InsertCodeTraceStack;

			stackTraceEntryCommand.Parameters.AddWithValue("@StackTraceHash", null);
			stackTraceEntryCommand.Parameters.AddWithValue("@StackTrace", null);

			durationCommand = writeConnection.CreateCommand();
			durationCommand.CommandText = InsertDurationTrace;

			durationCommand.Parameters.AddWithValue("@EntryID", null);
			durationCommand.Parameters.AddWithValue("@SubOperation", null);
			durationCommand.Parameters.AddWithValue("@Duration", null);
			durationCommand.Parameters.AddWithValue("@SubOperationCount", null);

			// clearCommand sits on the write connection so Clear can run it inside a write
			// transaction.
			clearCommand = writeConnection.CreateCommand();
			clearCommand.CommandText = ClearCodeTrace;

			updateCommand = writeConnection.CreateCommand();
			updateCommand.CommandText = UpdateCodeTrace;
			updateCommand.Parameters.AddWithValue("@EntryID", null);
			updateCommand.Parameters.AddWithValue("@Parameters", null);

			// locateCommand runs the same query as findCommand, but on the write connection, so
			// LocateExisting can run it inside a write transaction.
			locateCommand = writeConnection.CreateCommand();
			locateCommand.CommandText = FindCodeTrace;
			locateCommand.Parameters.AddWithValue("@EntryID", null);
		}

		private void CreateReadCommands()
		{
			findCommand = readConnection.CreateCommand();
			findCommand.CommandText = FindCodeTrace;
			findCommand.Parameters.AddWithValue("@EntryID", null);

			childrenCommand = readConnection.CreateCommand();
			childrenCommand.CommandText = SelectChildrenCodeTrace;
			childrenCommand.Parameters.AddWithValue("@EntryID", null);

			parentCommand = readConnection.CreateCommand();
			parentCommand.CommandText = SelectParentCodeTrace;
			parentCommand.Parameters.AddWithValue("@EntryID", null);
		}

		/// <summary>
		/// Connect calls this only when an earlier write connection exists, and by then
		/// CreateWriteCommands has set every command field.
		/// </summary>
		private void DestroyWriteCommands()
		{
			entryCommand.Dispose();
			stackTraceEntryCommand.Dispose();
			durationCommand.Dispose();
			clearCommand.Dispose();
			updateCommand.Dispose();
			locateCommand.Dispose();
		}

        private void DestroyReadCommands()
        {
            findCommand.Dispose();
            childrenCommand.Dispose();
            parentCommand.Dispose();
        }

        internal RateTracker RateTracker { get { return rateTracker; } }

		/// <summary>
		/// Writes one batch of events in a single ReadCommitted transaction on the write
		/// connection, dispatching on event type, and any failure rolls back the whole batch. Count
		/// advances only after the commit, by the number of start events that created a row: with
		/// Count at 10 and a batch of three new starts and one repeated start, Count becomes 13.
		/// The RowIDs of entries whose parameters or durations changed are collected and
		/// invalidated in the cache after the lock is released.
		/// </summary>
		protected virtual void InsertInternal(ICollection data)
		{
			if (data.Count == 0)
			{
				return;
			}

			ArrayList updated = new ArrayList();

			int newEntries;
            lock (writeConnection)
			{
				newEntries = 0;
				// nextEntry is Count as it stood before this batch; the new count is computed from
				// it after the commit.
				int nextEntry = (int)Count;

				SqlTransaction t = null;

				try
				{
					t = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);

					// Every command used in the loop has to be enlisted, because SqlClient refuses
					// to run a command without the transaction while its connection has a pending
					// local transaction.
					entryCommand.Transaction = t;
					stackTraceEntryCommand.Transaction = t;
					durationCommand.Transaction = t;
					updateCommand.Transaction = t;

					foreach (CodeProfilerData ev in data)
					{
						// for each event, we need to:
						//	* if it's a StartProfiling, we need to insert an entry into the database, along with the stack trace
                        //	* if it's a ParameterUpdate, we need to update the database entry, and clear the cache so all cached read entries are kept consistent
                        //	* if it's a StopProfiling, we need to update the entry (in case the parameters were updated), and insert a duration entry

						if (ev is StartProfilingEvent)
						{
							StartProfilingEvent e = (StartProfilingEvent)ev;

							// The entry stores only this hash, while the stack trace text goes
							// into Prf_CodeStackTraces under the same hash.
							string stackTraceHash = GetHash(e.StackTrace);

							entryCommand.Parameters["@EntryID"].Value = e.ProfilerId;
							entryCommand.Parameters["@MethodName"].Value = e.MethodName;
							entryCommand.Parameters["@StartTime"].Value = e.StartDate;
							entryCommand.Parameters["@StartTimeTicks"].Value = e.StartDate.Ticks;
							entryCommand.Parameters["@StackTraceHash"].Value = stackTraceHash;
							// An empty string replaces a null category or subcategory because both
							// columns are NOT NULL.
							entryCommand.Parameters["@Category"].Value = e.Category == null ? "" : e.Category;
							entryCommand.Parameters["@SubCategory"].Value = e.Subcategory == null ? "" : e.Subcategory;
							entryCommand.Parameters["@AppDomainName"].Value = e.AppDomainName;
							entryCommand.Parameters["@ThreadID"].Value = e.ThreadID;
							entryCommand.Parameters["@UserName"].Value = e.UserName;
							entryCommand.Parameters["@ProcessName"].Value = e.ProcessName;
							entryCommand.Parameters["@Parameters"].Value = ConvertToString(null, e.FunctionParameters);
							entryCommand.Parameters["@CallDepth"].Value = e.CallDepth;
							entryCommand.Parameters["@ParentEntryID"].Value = e.ParentProfilerId;

							// The stack trace row is written before the entry and in the same
							// transaction, so an entry never commits without the stack trace row
							// that every read joins to.
							if (!stackTraces.Contains(stackTraceHash))
							{
								// insert stack trace if it's not already been done
								stackTraceEntryCommand.Parameters["@StackTraceHash"].Value = stackTraceHash;
								stackTraceEntryCommand.Parameters["@StackTrace"].Value = e.StackTrace;
								stackTraceEntryCommand.ExecuteNonQuery();

								// The hash is recorded before the commit, and the rollback path
								// below clears the set to match.
								stackTraces[stackTraceHash] = stackTraceHash;
							}

							// retrieve the row ID of the inserted row, to find out if we inserted
							// (that allows us to update the current count only as we go along)

							int rowID = Convert.ToInt32(entryCommand.ExecuteScalar());
							if (rowID != 0)
							{
								newEntries++;
							}
						}
						else if (ev is ParameterUpdateEvent)
						{
							ParameterUpdateEvent e = (ParameterUpdateEvent)ev;

							string parameters = ConvertToString(string.Empty, e.FunctionParameters);

							// realIndex is the entry's RowID, or -1 when no entry has that ID.
							int realIndex = UpdateExisting(t, e.ProfilerID, parameters);

							// A RowID of 14 with Count at 13 means the start event is in this same
							// uncommitted batch. It is skipped because that row is not yet
							// counted.
							if (realIndex != -1 && realIndex <= Count)
							{
								updated.Add(realIndex);
							}
						}
						else if (ev is StopProfilingEvent)
						{
							StopProfilingEvent e = (StopProfilingEvent)ev;
							string parameters = ConvertToString(string.Empty, e.FunctionParameters);

							int realIndex = UpdateExisting(t, e.ProfilerId, parameters);
							if (realIndex != -1)
							{
								// The row with an empty SubOperation and a count of 0 holds the
								// total duration of the call. Sub-operation rows follow with their
								// own names, durations and counts.
								durationCommand.Parameters["@EntryID"].Value = e.ProfilerId;
								durationCommand.Parameters["@SubOperation"].Value = string.Empty;
								durationCommand.Parameters["@Duration"].Value = e.Duration;
								durationCommand.Parameters["@SubOperationCount"].Value = 0;
								durationCommand.ExecuteNonQuery();

								// sub-operation durations
								if (e.SubOperationDurations != null && e.SubOperationDurations.Count > 0)
								{
									foreach (DictionaryEntry sod in e.SubOperationDurations)
									{
										string subOperation = (string)sod.Key;
										SubOperationData duration = (SubOperationData)sod.Value;

										durationCommand.Parameters["@EntryID"].Value = e.ProfilerId;
										durationCommand.Parameters["@SubOperation"].Value = subOperation;
										durationCommand.Parameters["@Duration"].Value = duration.OperationDuration;
										durationCommand.Parameters["@SubOperationCount"].Value = duration.OperationCount;
										durationCommand.ExecuteNonQuery();
									}
								}

								// we don't change Count here because that is already catered for
								// update cache with the new event
								if (realIndex <= Count)
								{
									updated.Add(realIndex);
								}
							}
						}
					}

					// The commit comes before Count changes, so a rollback never leaves Count
					// ahead of the stored rows.
					t.Commit();
					t = null;

					if (newEntries > 0)
					{
						SetCount(nextEntry + newEntries); // update the count of entries while the connection is locked
					}
				}
				finally
				{
					if (t != null)
					{
						// Cached hashes may name stack traces that the rollback removes.
						stackTraces.Clear();
						t.Rollback();
					}
				}
			}

			// the updated indexes sent to the cache must be <= Count, otherwise the cache would try to
			// retrieve rows that have been inserted in the database before the count has been updated

			foreach (int i in updated)
			{
				// Cache indexes are zero-based while RowIDs start at 1, so RowID 5 invalidates
				// cache slot 4.
				Cache.Invalidate(((int)i - 1));
			}

			rateTracker.Notify(data.Count);
		}

		/// <summary>
		/// Resynchronizes the 'Code' counter with the table: CurrRowID and Count are both set to
		/// the highest RowID, or to 0 for an empty table, in one transaction. For example, rows up
		/// to 120 give 120. The whole cache is then cleared. Cache is null when this runs from the
		/// constructor's Connect, before the cache exists.
		/// </summary>
		internal void UpdateCount()
		{
            SqlTransaction t;

            lock (writeConnection)
            {
                t = null;

                try
                {
                    t = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);

                    long newCount;
                    using (SqlCommand c = writeConnection.CreateCommand())
                    {
                        c.Transaction = t;
                        // The same CASE expression is both written to CurrRowID and returned, so
                        // the stored counter and the value given to SetCount match.
                        c.CommandText = "declare @count int; set @count=(select max(RowID) from dbo.Prf_CodeTrace); UPDATE dbo.Prf_Configuration SET CurrRowID=case when @count is null then 0 else @count end WHERE Category='Code'; select case when @count is null then 0 else @count end";
                        newCount = Convert.ToInt64(c.ExecuteScalar());
                    }

                    t.Commit();
                    t = null;

                    SetCount(newCount);

                    if (Cache != null)
                    {
                        Cache.ClearCache();
                    }
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }
        }

        /// <summary>
        /// Sets new parameters on an entry and returns its RowID, or -1 when no entry has that
        /// EntryID. The update and the lookup run as one batch; the reader's first result set is
        /// the SELECT because the UPDATE returns no rows. The transaction is reassigned only when
        /// it differs.
        /// </summary>
        private int UpdateExisting(SqlTransaction transaction, Guid entryID, string parameters)
        {
            if (updateCommand.Transaction != transaction) updateCommand.Transaction = transaction;

            updateCommand.Parameters["@EntryID"].Value = entryID;
            updateCommand.Parameters["@Parameters"].Value = parameters;

            int result;
            using (SqlDataReader r = updateCommand.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (r.Read())
                {
                    result = r.GetInt32(0);
                }
                else
                {
                    result = -1;
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up an entry's RowID and stored Parameters text on the write connection, inside the
        /// given transaction. When no row matches, rowID stays -1 and parameters stays null.
        /// </summary>
        private void LocateExisting(SqlTransaction transaction, Guid entryID, out int rowID, out string parameters)
        {
            if (locateCommand.Transaction != transaction) locateCommand.Transaction = transaction;

            // locate db index of the entry
            locateCommand.Parameters["@EntryID"].Value = entryID;

            rowID = -1;
            parameters = null;

            using (SqlDataReader r = locateCommand.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (r.Read())
                {
                    rowID = r.GetInt32(0);
                    parameters = r.GetString(1);
                }
            }
        }

		/// <summary>
		/// Uses the same three-attempt pattern as Insert, but for the read connection. A failed
		/// reconnect is only logged, never rethrown, and only the third failed read rethrows. If
		/// the connection stays closed through all three attempts, null is returned instead of an
		/// array.
		/// </summary>
		protected override CodeProfilerData[] RetrieveRangeNoCache(int index, int length)
		{
			for (int tries = 0; tries < 3; tries++)
			{
				if (readConnection.State == ConnectionState.Closed)
				{
					try
					{
						Connect();
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());
					}
				}

                if (readConnection.State != ConnectionState.Closed)
				{
					try
					{
						return RetrieveRangeNoCacheInternal(index, length);
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());

						if (tries >= 2)
						{
							throw;
						}
						else
						{
							continue;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Loads the entries at zero-based positions index to index+length-1 by turning each
		/// position into a RowID one higher, so index 4 with length 3 becomes the list 5,6,7.
		/// Entries come back in RowID order and are also keyed by EntryID in lookup, so the
		/// duration rows fetched afterwards can be attached to the right object. All reads share
		/// one ReadUncommitted transaction, which does not wait on the writer's open transaction
		/// and can see rows it has not yet committed.
		/// </summary>
		private CodeProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
		{
			// profiler ids as keys
			Hashtable lookup = new Hashtable();

			ArrayList profilerResult = new ArrayList();
			ArrayList profilerIds = new ArrayList();

			StringBuilder profilerRowIds = new StringBuilder();
			for (int i = index; i < index + length; i++)
			{
				if (i > index)
					profilerRowIds.Append(",");
				profilerRowIds.Append((i + 1).ToString());
			}

            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (SqlCommand c = readConnection.CreateCommand())
                    {
                        c.CommandText = string.Format(SelectCodeTrace, profilerRowIds.ToString());
                        c.Transaction = t;
                        using (SqlDataReader r = c.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                Guid eventID = r.GetGuid(0);
                                string methodName = r.GetString(1);
                                // StartTimeTicks is read rather than StartTime so the full tick
                                // precision survives; the SQL Server datetime type keeps only
                                // about 1/300 of a second.
                                DateTime startTime = new DateTime(r.GetInt64(2));
                                string stackTrace = r.GetString(3);
                                string category = r.GetString(4);
                                string subCategory = r.GetString(5);
                                string appDomainName = r.GetString(6);
                                int threadID = r.GetInt32(7);
                                string userName = r.GetString(8);
                                string processName = r.GetString(9);
                                string parameters = r.GetString(10);
                                int callDepth = r.GetInt32(11);
                                Guid parentID = r.GetGuid(12);

                                CombinedCodeProfilingEvent data = new CombinedCodeProfilingEvent(eventID, methodName,
                                    category, subCategory, stackTrace, parameters, appDomainName, threadID, processName,
                                    userName, startTime, callDepth, parentID);

                                profilerResult.Add(data);
                                lookup[eventID] = data;

                                profilerIds.Add(eventID);
                            }
                        }
                    }

                    if (profilerIds.Count > 0)
                    {
                        int i;
                        // With 1200 IDs the loop runs for i = 0, 500 and 1000, reading 500, 500
                        // and 200 IDs, which keeps each IN list at 500 GUIDs or fewer.
                        for (i = 0; i < profilerIds.Count; i += 500)
                        {
                            string profilerIdList = CompactEventIDs(profilerIds, i, 500);                        // read in chunks of 500

                            // An empty list would leave the IN clause empty, so the loop stops
                            // instead. CompactEventIDs returns an empty string only when i is past
                            // the end of the list.
                            if (profilerIdList.Length == 0)
                            {
                                break;
                            }

                            using (SqlCommand c = readConnection.CreateCommand())
                            {
                                c.CommandText = string.Format(SelectDurationTrace, profilerIdList);
                                c.Transaction = t;
                                using (SqlDataReader r = c.ExecuteReader())
                                {
                                    while (r.Read())
                                    {
                                        Guid eventID = r.GetGuid(0);
                                        string subOperation = r.GetString(1);
                                        double duration = r.GetDouble(2);
                                        int subOperationCount = r.GetInt32(3);

                                        CombinedCodeProfilingEvent data = (CombinedCodeProfilingEvent)lookup[eventID];
                                        if (data != null)
                                        {
                                            data.AddDuration(subOperation, duration, subOperationCount);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

			// The result can be shorter than length when some RowIDs do not exist or have no stack
			// trace row.
			return (CodeProfilerData[])profilerResult.ToArray(typeof(CodeProfilerData));
		}

		/// <summary>
		/// Finds the index for the given event ID
		/// </summary>
		public override int EventIDToIndex(Guid eventID)
		{
            // Starts at 0, so an unknown ID gives -1 after the final subtraction.
            int result = 0;

            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    findCommand.Transaction = t;
                    findCommand.Parameters["@EntryID"].Value = eventID;
                    using (SqlDataReader r = findCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (r.Read())
                        {
                            result = r.GetInt32(0);
                        }
                    }

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

            // we assume that we don't call this with event IDs that don't exist
            // the row IDs start at 1, and we plus and minus 1 to make things work out

            return result - 1;
		}

		/// <summary>
		/// Retrieves the ProfilerDataEvent with the given event ID
		/// </summary>
		public override CodeProfilerData Retrieve(Guid eventID)
		{
			// Runs SelectCodeTrace with its RowID filter swapped for an EntryID filter and the
			// GUID quoted as a literal. Only the first row is kept, and that entry's durations are
			// then loaded in the same transaction.
			CombinedCodeProfilingEvent result = null;

            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (SqlCommand c = readConnection.CreateCommand())
                    {
                        c.CommandText = string.Format(SelectCodeTrace.Replace("WHERE a.RowID IN", "WHERE a.EntryID IN"), "'" + eventID.ToString() + "'");
                        c.Transaction = t;

                        using (SqlDataReader r = c.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                Guid eventID2 = r.GetGuid(0);
                                string methodName = r.GetString(1);
                                DateTime startTime = new DateTime(r.GetInt64(2));
                                string stackTrace = r.GetString(3);
                                string category = r.GetString(4);
                                string subCategory = r.GetString(5);
                                string appDomainName = r.GetString(6);
                                int threadID = r.GetInt32(7);
                                string userName = r.GetString(8);
                                string processName = r.GetString(9);
                                string parameters = r.GetString(10);
                                int callDepth = r.GetInt32(11);
                                Guid parentID = r.GetGuid(12);

                                result = new CombinedCodeProfilingEvent(eventID2, methodName, category, subCategory, stackTrace, parameters,
                                    appDomainName, threadID, processName, userName, startTime, callDepth, parentID);
                                break;
                            }
                        }
                    }

					// Returning here skips the commit, so the finally block rolls back the
					// transaction, which has only read.
					if (result == null)
					{
						return null;
					}

					AttachDurations(result, t);

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

			return result;
		}

        /// <summary>
        /// Returns the entry named by the given entry's ParentEntryID, with its durations attached.
        /// Returns null when either the entry or its parent is not stored.
        /// </summary>
        public override CodeProfilerData RetrieveParent(Guid eventID)
        {
			CombinedCodeProfilingEvent result = null;

            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    parentCommand.Transaction = t;
                    parentCommand.Parameters["@EntryID"].Value = eventID;

                    using (SqlDataReader r = parentCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
						while (r.Read())
						{
							Guid eventID2 = r.GetGuid(0);
							string methodName = r.GetString(1);
							DateTime startTime = new DateTime(r.GetInt64(2));
							string stackTrace = r.GetString(3);
							string category = r.GetString(4);
							string subCategory = r.GetString(5);
							string appDomainName = r.GetString(6);
							int threadID = r.GetInt32(7);
							string userName = r.GetString(8);
							string processName = r.GetString(9);
							string parameters = r.GetString(10);
							int callDepth = r.GetInt32(11);
							Guid parentID = r.GetGuid(12);

							result = new CombinedCodeProfilingEvent(eventID2, methodName, category, subCategory, stackTrace, parameters,
								appDomainName, threadID, processName, userName, startTime, callDepth, parentID);
							break;
						}
                    }

					// Commits before returning null, so the finally block has no transaction left
					// to roll back.
					if (result == null)
					{
                        t.Commit();
                        t = null;

						return null;
					}

					AttachDurations(result, t);

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

			return result;
        }

		/// <summary>
		/// Adds each duration row of one entry to it, reading on the read connection inside the
		/// caller's transaction. The caller has to hold the read lock and pass the transaction it
		/// opened, because a command on that connection cannot run without it. The EventID
		/// comparison repeats the query's own filter.
		/// </summary>
		private void AttachDurations(CombinedCodeProfilingEvent data, SqlTransaction transaction)
		{
			if (data == null)
				return;

			using (SqlCommand c = readConnection.CreateCommand())
			{
				c.CommandText = string.Format(SelectDurationTrace, "'" + data.EventID.ToString() + "'");
                c.Transaction = transaction;

				using (SqlDataReader r = c.ExecuteReader())
				{
					while (r.Read())
					{
						Guid eventID2 = r.GetGuid(0);
						string subOperation = r.GetString(1);
						double duration = r.GetDouble(2);
						int subOperationCount = r.GetInt32(3);

						if (eventID2 == data.EventID)
						{
							data.AddDuration(subOperation, duration, subOperationCount);
						}
					}
				}
			}
		}

        /// <summary>
        /// Counts the number of child events for the specified event
        /// </summary>
        /// <param name="eventID">The event ID of the parent event</param>
        /// <returns>The number of child events</returns>
        public override int CountChildren(Guid eventID)
        {
            // Counts direct children only, one level deep, without loading them.
            int count = 0;

            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (SqlCommand c = readConnection.CreateCommand())
                    {
                        c.Transaction = t;
                        c.CommandText = "SELECT COUNT(a.RowID) FROM Prf_CodeTrace a WHERE a.ParentEntryID='" + eventID.ToString() + "'";
                        count = Convert.ToInt32(c.ExecuteScalar());
                    }

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

            return count;
        }

        /// <summary>
        /// Builds a quoted, comma-separated GUID list for the IN clause of SelectDurationTrace. It
        /// starts at eventIDs[index], takes up to length items, and stops early at the end of the
        /// list. With three IDs, index 0 and length 500 it returns three quoted GUIDs joined by
        /// commas; with index 3 it returns an empty string. Each element has to be a boxed Guid, or
        /// the cast throws.
        /// </summary>
        private static string CompactEventIDs(IList eventIDs, int index, int length)
        {
            StringBuilder list = new StringBuilder();
            for (int i = index; i < index + length; i++)
            {
                if (i < 0 || i >= eventIDs.Count)
                {
                    break;
                }

                Guid eventID = (Guid)eventIDs[i];

                if (list.Length > 0) list.Append(",");

                list.Append('\'');
                list.Append(eventID.ToString());
                list.Append('\'');
            }

            return list.ToString();
        }

        /// <summary>
        /// Retrieves all the child events for the specified event ID
        /// </summary>
        /// <param name="eventID">The event ID of the parent event</param>
        /// <returns>An array of CodeProfilerData objects, or null if there are no children</returns>
        public override CodeProfilerData[] RetrieveChildren(Guid eventID)
		{
			// profiler ids as keys
			Hashtable lookup = new Hashtable();

			// profiler result used to stored an array of general profiler data
			ArrayList profilerResult = new ArrayList();

			// profiler ids
			ArrayList profilerIds = new ArrayList();

            // Uses the same two-phase read as RetrieveRangeNoCacheInternal: child rows first, then
            // their durations in chunks of 500, all in one ReadUncommitted transaction.
            lock (readConnection)
            {
                SqlTransaction t = null;

                try
                {
                    t = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    childrenCommand.Transaction = t;
                    childrenCommand.Parameters["@EntryID"].Value = eventID;

                    using (SqlDataReader r = childrenCommand.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            Guid eventID2 = r.GetGuid(0);
                            string methodName = r.GetString(1);
                            DateTime startTime = new DateTime(r.GetInt64(2));
                            string stackTrace = r.GetString(3);
                            string category = r.GetString(4);
                            string subCategory = r.GetString(5);
                            string appDomainName = r.GetString(6);
                            int threadID = r.GetInt32(7);
                            string userName = r.GetString(8);
                            string processName = r.GetString(9);
                            string parameters = r.GetString(10);
                            int callDepth = r.GetInt32(11);
                            Guid parentID = r.GetGuid(12);

                            CombinedCodeProfilingEvent data = new CombinedCodeProfilingEvent(eventID2, methodName,
                                category, subCategory, stackTrace, parameters, appDomainName, threadID, processName,
                                userName, startTime, callDepth, parentID);

                            profilerResult.Add(data);
                            lookup[eventID2] = data;

                            profilerIds.Add(eventID2);
                        }
                    }

                    // No children returns null rather than an empty array, after committing the
                    // read transaction.
                    if (profilerResult.Count == 0)
                    {
                        t.Commit();
                        t = null;

                        return null;
                    }

                    if (profilerIds.Count > 0)
                    {
                        int i;
                        for (i = 0; i < profilerIds.Count; i += 500)
                        {
                            string profilerIdList = CompactEventIDs(profilerIds, i, 500);                        // read in chunks of 500

                            if (profilerIdList.Length == 0)
                            {
                                break;
                            }

                            using (SqlCommand c = readConnection.CreateCommand())
                            {
                                c.CommandText = string.Format(SelectDurationTrace, profilerIdList);
                                c.Transaction = t;
                                using (SqlDataReader r = c.ExecuteReader())
                                {
                                    while (r.Read())
                                    {
                                        Guid eventID2 = r.GetGuid(0);
                                        string subOperation = r.GetString(1);
                                        double duration = r.GetDouble(2);
                                        int subOperationCount = r.GetInt32(3);

                                        CombinedCodeProfilingEvent data = (CombinedCodeProfilingEvent)lookup[eventID2];
                                        if (data != null)
                                        {
                                            data.AddDuration(subOperation, duration, subOperationCount);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    t.Commit();
                    t = null;
                }
                finally
                {
                    if (t != null) t.Rollback();
                }
            }

            return (CodeProfilerData[])profilerResult.ToArray(typeof(CodeProfilerData));
		}

		#region Static availability

		/// <summary>
		/// Cached result of the availability probe: 0 means not yet tested, 1 reachable and 2
		/// unreachable. Once it is 1 or 2 nothing sets it back to 0, so after the first completed
		/// probe the answer stays fixed for the AppDomain.
		/// </summary>
		private static int sqlServerAvailableState = 0;

		/// <summary>
		/// Tests reachability by opening and disposing a throwaway connection. Any failure is
		/// recorded as unavailable, including CreateConnection returning null, which makes the
		/// State access throw.
		/// </summary>
		public static bool SqlServerAvailable
		{
			get
			{
				if (sqlServerAvailableState == (int)0)
				{
					try
					{
						using (SqlConnection c = ConnectionSupport.CreateConnection())
						{
							if (c.State != ConnectionState.Open)
							{
								c.Open();
							}
							sqlServerAvailableState = 1;
						}
					}
					catch
					{
						sqlServerAvailableState = 2;
					}
				}

				return sqlServerAvailableState == 1;
			}
		}

		#endregion

		/// <summary>
		/// Base disposal runs first, and the connections are disposed afterwards even if it throws.
		/// Each connection is disposed under its own lock, so a thread holding that lock finishes
		/// its command first, and exceptions from disposing are discarded. A connection already in
		/// the Closed state is not disposed here.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				base.Dispose();
			}
			finally
			{
				// ensure connections are closed
				try
				{
					if (readConnection != null && readConnection.State != ConnectionState.Closed)
					{
                        lock (readConnection)
                        {
                            readConnection.Dispose();
                        }
					}

					if (writeConnection != null && writeConnection.State != ConnectionState.Closed)
					{
                        lock (writeConnection)
                        {
                            writeConnection.Dispose();
                        }
					}
				}
				catch
				{
				}
			}
		}
    }
}
