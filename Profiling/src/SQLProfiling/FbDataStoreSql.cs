/*
 * Stores captured SQL profiling events in an embedded Firebird database file and reads them back
 * in pages by row position. The constructor opens a read connection and a write connection to the
 * same file. Each connection creates the file and schema when the file is missing or fails to
 * open, and otherwise brings an older table up to date; reusable commands are then prepared on
 * each connection. Inserts run as one transaction per batch through stored procedures, which give
 * each new event the next RowID from a counter row or merge it into its existing row, keep one
 * stack trace per hash and record code-block references by depth. Reads map a zero-based index n
 * to RowID n+1, join the stack trace and attach code references in depth order, while locks on the
 * cache and on each connection object keep the shared commands from being used by two threads at
 * once.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.ComponentModel;
using FirebirdSql.Data.FirebirdClient;

namespace Brareza.Profiling.SQLProfiling
{
	public class FbDataStoreSql : SqlProfilerDataStore
	{
		/// <summary>
		/// Serves all SELECTs and is itself the lock object for every use of the read commands;
		/// Connect disposes and replaces it together with its commands.
		/// </summary>
		private FbConnection readConnection;
		/// <summary>
		/// Runs every stored procedure that changes data and is the lock object for the write
		/// commands; Clear, InsertInternal and UpdateCount lock it before touching them.
		/// </summary>
		private FbConnection writeConnection;
		/// <summary>
		/// Write commands, created by CreateWriteCommands against writeConnection. Their parameter
		/// values are overwritten on each use, so they are only touched while writeConnection is
		/// locked.
		/// </summary>
		private FbCommand entryCommand;
		private FbCommand stackTraceEntryCommand;
		private FbCommand clearCommand;
		private FbCommand refsCommand;
		private FbCommand insertRefCommand;
		private FbCommand codeRefsCommand;
		/// <summary>
		/// Read commands, created by CreateReadCommands against readConnection and shared by all
		/// readers under the readConnection lock.
		/// </summary>
		private FbCommand findCommand;
		private FbCommand countCommand;
		private FbCommand selectCommand;
		private static readonly DateTime SchemaLastModified = new DateTime(2006, 10, 11, 12, 10, 0, 0);

		/// <summary>
		/// Each string is run as a single statement because the procedure bodies contain semicolons
		/// and cannot pass through the split used for SqlSchema. Prf_spNextSqlRowID comes first
		/// since Prf_spInsertSqlTrace selects from it. Prf_spInsertSqlTrace returns the new RowID
		/// when it inserts, and minus the existing RowID when an entry with the same EntryID is
		/// already stored and only its Duration, ErrorCondition and TransactionID are updated; for
		/// example a merge into RowID 7 returns -7.
		/// </summary>
		private static readonly string[] SqlSchemaProcsAndFunctions = new string[]
		{
			// get the next row ID. It's a row ID for Prf_SqlTrace only.
			@"CREATE PROCEDURE Prf_spNextSqlRowID
            RETURNS (nextRowID int)
			AS
			BEGIN

			SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'SQL' INTO :nextRowID;

			nextRowID = nextRowID + 1;

			UPDATE Prf_Configuration SET CurrRowID = :nextRowID WHERE Category = 'SQL';
            suspend;
			END;",

			// update the number of rows in the table
			@"CREATE PROCEDURE Prf_spUpdateCount
            RETURNS (countVal int)
            AS
            BEGIN
                select max(RowID) from Prf_SqlTrace INTO :countVal;
                UPDATE Prf_Configuration SET CurrRowID=case when :countVal is null then 0 else :countVal end WHERE Category='SQL';
                if (countVal is null) then
                    countVal = 0;
                suspend;
            END;",

			// insert a row, or merge it into an existing one
			@"CREATE PROCEDURE Prf_spInsertSqlTrace (
            EntryID char(38), 
            CommandText blob sub_type 1, 
            RawCommandText blob sub_type 1, 
            CommandTimeout int, 
            StackTraceHash char(40), 
            StartTime timestamp, 
            Duration float, 
            ProcessName varchar(128), 
            ThreadID int, 
            ErrorCondition blob sub_type 1, 
            TransactionID varchar (128), 
            TopLevel smallint, 
            DatabaseName varchar(128),
            StartTimeTicks bigint)
            RETURNS (newRowID int)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_SqlTrace WHERE EntryID=:EntryID into :countVal;
			IF (countVal=0) THEN
            BEGIN 
                SELECT * FROM Prf_spNextSqlRowID INTO :newRowID; 
                INSERT INTO Prf_SqlTrace (RowID, EntryID, CommandText, RawCommandText, CommandTimeout, StackTraceHash, StartTime, Duration, ProcessName, ThreadID, ErrorCondition, TransactionID, TopLevel, DatabaseName, StartTimeTicks) VALUES (:newRowID, :EntryID, :CommandText, :RawCommandText, :CommandTimeout, :StackTraceHash, :StartTime, :Duration, :ProcessName, :ThreadID, :ErrorCondition, :TransactionID, :TopLevel, :DatabaseName, :StartTimeTicks); 
            END 
            ELSE 
            BEGIN 
                UPDATE Prf_SqlTrace SET Duration=:Duration,ErrorCondition=:ErrorCondition,TransactionID=:TransactionID WHERE EntryID=:EntryID; 
                select RowID from Prf_SqlTrace where EntryID=:EntryID into :newRowID;
                newRowID = -newRowID;
            END
            suspend;
			END;",

			// insert a stack trace row but don't return anything
			@"CREATE PROCEDURE Prf_spInsertSqlStackTrace (
            StackTraceHash char(40), 
            StackTrace blob sub_type 1)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_SqlStackTraces WHERE Hash=:StackTraceHash into :countVal;
            IF (countVal=0) THEN
                INSERT INTO Prf_SqlStackTraces (Hash, StackTrace) VALUES (:StackTraceHash, :StackTrace);
			END;",

			// clear the database
			@"CREATE PROCEDURE Prf_spClearSqlTrace 
			AS
			BEGIN
            delete from Prf_SqlTrace;
            delete from Prf_SqlCodeRefs;
            delete from Prf_SqlStackTraces;
            UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'SQL';
			END;",
		
			@"CREATE PROCEDURE Prf_spInsertRef (
                SqlEntryID char(38),
				CodeEntryID char(38),
				Depth int)
			AS
            declare variable countVal int;
			BEGIN
            SELECT count(*) FROM Prf_SqlCodeRefs WHERE SqlEntryID = :SqlEntryID AND CodeEntryID = :CodeEntryID into :countVal;
            IF (countVal=0) THEN
                INSERT INTO Prf_SqlCodeRefs (SqlEntryID, CodeEntryID, Depth) VALUES (:SqlEntryID, :CodeEntryID, :Depth);
			END;",

			// insert a row but without the merging (only used for fast import)
			@"CREATE PROCEDURE Prf_spFIInsertSqlTrace (
            RowID int,
            EntryID char(38), 
            CommandText blob sub_type 1, 
            RawCommandText blob sub_type 1, 
            CommandTimeout int, 
            StackTraceHash char(40), 
            StartTime timestamp, 
            Duration float, 
            ProcessName varchar(128), 
            ThreadID int, 
            ErrorCondition blob sub_type 1, 
            TransactionID varchar (128), 
            TopLevel smallint, 
            DatabaseName varchar(128),
            StartTimeTicks bigint)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_SqlTrace WHERE EntryID=:EntryID into :countVal;
			IF (countVal=0) THEN
            BEGIN 
                INSERT INTO Prf_SqlTrace (RowID, EntryID, CommandText, RawCommandText, CommandTimeout, StackTraceHash, StartTime, Duration, ProcessName, ThreadID, ErrorCondition, TransactionID, TopLevel, DatabaseName, StartTimeTicks) VALUES (:RowID, :EntryID, :CommandText, :RawCommandText, :CommandTimeout, :StackTraceHash, :StartTime, :Duration, :ProcessName, :ThreadID, :ErrorCondition, :TransactionID, :TopLevel, :DatabaseName, :StartTimeTicks); 
            END 
			END;",
		};

		/// <summary>
		/// Split on ';' by InitializeDatabase, so no statement here may contain a semicolon of its
		/// own. The 'SQL' counter row starts at 0, which makes the first inserted RowID 1; readers
		/// rely on RowIDs running 1, 2, 3 and so on to turn index n into RowID n+1.
		/// </summary>
		private static string SqlSchema = @"
			CREATE TABLE Prf_SqlTrace (
				RowID int NOT NULL PRIMARY KEY , 
				EntryID char(38) NOT NULL unique ,
				CommandText blob sub_type 1 NOT NULL ,
				RawCommandText blob sub_type 1 NOT NULL ,
				CommandTimeout int NOT NULL ,
				StackTraceHash char (40) NOT NULL ,
				StartTime timestamp NOT NULL ,
				Duration float NOT NULL ,
				ProcessName varchar (128) NOT NULL ,
				ThreadID int NOT NULL ,
				ErrorCondition blob sub_type 1 NOT NULL ,
				TransactionID varchar (128) NOT NULL ,
				TopLevel smallint NOT NULL ,
				DatabaseName varchar (128) NOT NULL,
                StartTimeTicks bigint
			);

			CREATE INDEX Prf_ITopLevel ON Prf_SqlTrace ( TopLevel );
			
			CREATE TABLE Prf_SqlCodeRefs (
				SqlEntryID char(38) NOT NULL ,
				CodeEntryID char(38) NOT NULL ,
				Depth int NOT NULL ,
				PRIMARY KEY ( SqlEntryID, CodeEntryID )
			);

			CREATE INDEX Prf_ISqlEntryID ON Prf_SqlCodeRefs ( SqlEntryID );
			CREATE INDEX Prf_ICodeEntryID ON Prf_SqlCodeRefs ( CodeEntryID );

			CREATE TABLE Prf_SqlStackTraces (
				Hash char (40) NOT NULL PRIMARY KEY,
				StackTrace blob sub_type 1 NOT NULL
			);

			CREATE TABLE Prf_Configuration (
				Category varchar (32) NOT NULL PRIMARY KEY,
				CurrRowID int NOT NULL 
			);
			INSERT INTO Prf_Configuration (Category, CurrRowID) VALUES ('SQL', 0);
			";

		/// <summary>
		/// Hashes already written to Prf_SqlStackTraces during this connection's life, used only to
		/// skip repeat calls; key and value are the same hash string. It is emptied by Clear and
		/// whenever an insert batch is rolled back.
		/// </summary>
		private Hashtable stackTraces = new Hashtable();
		private string CountSqlTrace = "SELECT COUNT(*) FROM Prf_SqlTrace";
		const string SelectSqlTrace = "SELECT a.EntryID, a.CommandText, a.RawCommandText, a.CommandTimeout, b.StackTrace, a.StartTimeTicks, a.Duration, a.ProcessName, a.ThreadID, a.ErrorCondition, a.TransactionID, a.DatabaseName FROM Prf_SqlTrace a JOIN Prf_SqlStackTraces b ON a.StackTraceHash = b.Hash WHERE a.RowID >= @Index AND a.RowID < (@Index + @Length) ORDER BY a.RowID ASC";
		private string SelectRefs = "SELECT CodeEntryID FROM Prf_SqlCodeRefs WHERE SqlEntryID = @SqlEntryID ORDER BY Depth ASC";
		/// <summary>
		/// {0} is filled with the quoted ID list built by CompactEventIDs; ordering by SqlEntryID
		/// and then Depth keeps each event's references in depth order.
		/// </summary>
		private string SelectRefsBatched = "SELECT SqlEntryID, CodeEntryID FROM Prf_SqlCodeRefs WHERE SqlEntryID IN ({0}) ORDER BY SqlEntryID, Depth ASC";
		private string SelectCodeRefs = "SELECT a.EntryID, a.CommandText, a.RawCommandText, a.CommandTimeout, b.StackTrace, a.StartTimeTicks, a.Duration, a.ProcessName, a.ThreadID, a.ErrorCondition, a.TransactionID, a.DatabaseName FROM Prf_SqlTrace a JOIN Prf_SqlStackTraces b ON a.StackTraceHash = b.Hash WHERE a.EntryID IN (SELECT SqlEntryID FROM Prf_SqlCodeRefs WHERE CodeEntryID=@CodeEntryID AND (@Depth=-1 OR Depth<=@Depth)) ORDER BY a.RowID";
		private string FindSqlTrace = "SELECT RowID FROM Prf_SqlTrace WHERE EntryID=@EntryID";
		private RateTracker rateTracker;

		/// <summary>
		/// The order matters: Connect calls UpdateCount before Cache is assigned, which is why
		/// UpdateCount checks Cache for null. If the database cannot be opened, Connect throws and
		/// construction fails.
		/// </summary>
		public FbDataStoreSql() : base()
		{
			rateTracker = new RateTracker(typeof(FbDataStoreSql));
			rateTracker.Reset();

			Connect();
			Cache = new ProfilerDataStoreCache(this);
		}

		public FbConnection ReadConnection
		{
			get { return readConnection; }
		}
		public FbConnection WriteConnection
		{
			get { return writeConnection; }
		}

		/// <summary>
		/// Both connections are made here, and the lock on this object keeps two callers from
		/// creating or initializing the file at the same time. Any failure, including one during
		/// schema setup, is swallowed and reported as a null result, which Connect turns into an
		/// exception. The second call made by Connect finds the file already present and already
		/// current.
		/// </summary>
		internal FbConnection CreateConnection()
		{
			lock (this)
			{
				try
				{
					FbConnectionStringBuilder builder = new FbConnectionStringBuilder();
					builder.ServerType = FbServerType.Embedded;
					// The embedded engine here is Firebird 3's client library; without pooling the process can exit.
					builder.ClientLibrary = "libfbclient.so.2";
					builder.Pooling = false;
					builder.Database = "ProfilerSql.fdb";
					builder.UserID = "foo";
					builder.Password = "bar";
					FbConnection result;
					bool initialize = false;
					// The relative file name is resolved against the process's current directory.
					FileInfo db = new FileInfo("ProfilerSql.fdb");
					if (db.Exists)
					{
						try
						{
							result = new FbConnection(builder.ToString());
							result.Open();
						}
						catch
						{
							// A file that exists but cannot be opened is deleted and recreated
							// empty, so the events it held are discarded.
							db.Delete();
							initialize = true;
							FbConnection.CreateDatabase(builder.ToString(), overwrite: true);
							result = new FbConnection(builder.ToString());
							result.Open();
						}
					}
					else
					{
						FbConnection.CreateDatabase(builder.ToString(), overwrite: true);
						result = new FbConnection(builder.ToString());
						result.Open();
						initialize = true;
					}
					// Only a newly created file gets the full schema; an existing file is only
					// checked for the StartTimeTicks column.
					if (initialize)
					{
						InitializeDatabase(result);
					}
					else
					{
						EnsureSchemaLatest(result);
					}
					return result;
				}
				catch
				{
					return null;
				}
			}
		}

		/// <summary>
		/// Adds StartTimeTicks to a table that lacks it with the expected type, then fills it from
		/// StartTime in pages of 10000 rows taken in RowID order after the last RowID seen. For
		/// example, RowIDs 1 to 25000 are read as 1 to 10000, 10001 to 20000 and 20001 to 25000,
		/// and an empty fourth page ends the loop. The stored value is DateTime.Ticks, which
		/// ReadData turns back into a DateTime.
		/// </summary>
		private void EnsureSchemaLatest(FbConnection connection)
		{
			using (FbCommand command = connection.CreateCommand())
			{
				command.CommandText = "SELECT 1 FROM RDB$RELATION_FIELDS r INNER JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME WHERE r.RDB$RELATION_NAME='PRF_SQLTRACE' AND r.RDB$FIELD_NAME = 'STARTTIMETICKS' AND f.RDB$FIELD_TYPE=16";
				// The query matches the column only when its name, table and field type all agree;
				// no row means the column must be added.
				if (command.ExecuteScalar() == null)
				{
					command.CommandText = "ALTER TABLE Prf_SqlTrace ADD StartTimeTicks bigint DEFAULT 0 NOT NULL ";
					command.ExecuteNonQuery();
					bool more = true;
					int minRow = -1;
					while (more)
					{
						more = false;
						// minRow starts at -1 so that the first page takes every RowID from 0
						// upward.
						command.CommandText = string.Format("SELECT FIRST 10000 RowID, StartTime FROM Prf_SqlTrace WHERE RowID > {0} ORDER BY RowID ASC", minRow);
						List<int> rowIds = new List<int>();
						List<DateTime> rowTimestamps = new List<DateTime>();
						using (FbDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								rowIds.Add(reader.GetInt32(0));
								rowTimestamps.Add(reader.GetDateTime(1));
								more = true;
							}
						}
						if (more)
						{
							for (int n = 0; n < rowIds.Count; n++)
							{
								command.CommandText = string.Format("UPDATE Prf_SqlTrace SET StartTimeTicks={0} WHERE RowID={1}", rowTimestamps[n].Ticks.ToString(), rowIds[n].ToString());
								command.ExecuteNonQuery();
							}
							// The last RowID of this page is the lower bound for the next page,
							// which works because the page is sorted by RowID.
							minRow = rowIds[rowIds.Count - 1];
						}
					}
				}
			}
		}

		/// <summary>
		/// Throws away any earlier connections together with their commands, then opens the read
		/// connection, the write connection, prepares both command sets and recounts. Either
		/// connection failing raises "Database unavailable." and leaves the store without working
		/// connections.
		/// </summary>
		private void Connect()
		{
			if (readConnection != null)
			{
				lock (readConnection)
				{
					DestroyReadCommands();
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

			// The read connection is created first, so it is the one that may build or repair the
			// file before the write connection opens it.
			FbConnection result = CreateConnection();
			if (result == null)
			{
				throw new Exception("Database unavailable.");
			}
			lock (result)
			{
				readConnection = result;
				if (readConnection.State != ConnectionState.Open)
				{
					readConnection.Open();
				}
				FbConnection result2 = CreateConnection();
				if (result2 == null)
				{
					throw new Exception("Database unavailable.");
				}
				lock (result2)
				{
					writeConnection = result2;
					if (writeConnection.State != ConnectionState.Open)
					{
						writeConnection.Open();
					}
					CreateReadCommands();
					CreateWriteCommands();
					// UpdateCount resets the stored counter to the highest RowID, so the value
					// read back below is that maximum, or 0 for an empty table.
					UpdateCount();
				}
			}

			// The count comes from the counter row through the read connection, after the write
			// transaction in UpdateCount has committed.
			lock (readConnection)
			{
				using (FbCommand command = readConnection.CreateCommand())
				{
					command.CommandText = "SELECT CurrRowID FROM Prf_Configuration WHERE Category='SQL'";
					SetCount(Convert.ToInt64(command.ExecuteScalar()));
				}
			}
		}

		private void InitializeDatabase(FbConnection connection)
		{
			string schema = SqlSchema;

			// execute the SQL statement
			string[] commandTexts = schema.Split(';');
			// Trimming and skipping empty pieces drops the whitespace left after the final
			// semicolon.
			foreach (string text in commandTexts)
			{
				string commandText = text.Trim();
				if (!String.IsNullOrEmpty(commandText))
				{
					using (FbCommand command = connection.CreateCommand())
					{
						command.CommandText = commandText;
						command.ExecuteNonQuery();
					}
				}
			}
			// Procedures are created after the tables and the counter row that their bodies refer
			// to.
			foreach (string procOrFunc in SqlSchemaProcsAndFunctions)
			{
				using (FbCommand command = connection.CreateCommand())
				{
					command.CommandText = procOrFunc;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Takes the cache, read and write locks in that order, so no reader or writer can run
		/// while the three tables are emptied and the counter is reset to 0. If the procedure
		/// fails, the transaction is rolled back and the exception leaves before the count, hash
		/// set or cache are touched.
		/// </summary>
		public sealed override void Clear()
		{
			lock (Cache.SyncRoot)
			{
				lock (readConnection)
				{
					lock (writeConnection)
					{
						FbTransaction transaction = null;
						try
						{
							transaction = writeConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
							clearCommand.Transaction = transaction;
							clearCommand.ExecuteNonQuery();
							transaction.Commit();
							transaction = null;
							// The in-memory count, known stack-trace hashes and cached pages are
							// reset only after the commit succeeded.
							SetCount(0);
							stackTraces.Clear();
							Cache.ClearCache();
						}
						finally
						{
							if (transaction != null)
							{
								transaction.Rollback();
							}
						}
						// Recounts from the now empty table, which sets the count to 0 again and
						// clears the cache a second time.
						UpdateCount();
					}
				}
			}
		}

		/// <summary>
		/// Tries up to three times. A closed write connection is reopened first, and a reconnect
		/// failure is only logged on the first two tries but rethrown on the third. A failed
		/// InsertInternal has already rolled back its whole batch, so a retry sends the same batch
		/// again from a clean state, and a third failure is rethrown.
		/// </summary>
		public sealed override void Insert(ICollection data)
		{
			for (int n = 0; n < 3; ++n)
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
						if (n >= 2)
						{
							throw;
						}
					}
				}
				// After a reconnect that failed on an earlier try, the connection is still closed
				// and this try is skipped.
				if (writeConnection.State != ConnectionState.Closed)
				{
					try
					{
						InsertInternal(data);
					}
					catch (Exception e) 
					{
						Trace.WriteLine(e.ToString());
						if (n >= 2)
							throw;
						continue;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Commands bound to writeConnection; CommandType.StoredProcedure makes the provider call
		/// the named procedure with these parameters.
		/// </summary>
		private void CreateWriteCommands()
		{
			entryCommand = writeConnection.CreateCommand();
			entryCommand.CommandText = "Prf_spInsertSqlTrace";
			entryCommand.CommandType = CommandType.StoredProcedure;
			// Parameters are declared once with null values and filled for each event in
			// InsertInternal; their order follows the procedure's parameter list.
			entryCommand.Parameters.AddWithValue("@EntryID", null);
			entryCommand.Parameters.AddWithValue("@CommandText", null);
			entryCommand.Parameters.AddWithValue("@RawCommandText", null);
			entryCommand.Parameters.AddWithValue("@CommandTimeout", null);
			entryCommand.Parameters.AddWithValue("@StackTraceHash", null);
			entryCommand.Parameters.AddWithValue("@StartTime", null);
			entryCommand.Parameters.AddWithValue("@Duration", null);
			entryCommand.Parameters.AddWithValue("@ProcessName", null);
			entryCommand.Parameters.AddWithValue("@ThreadID", null);
			entryCommand.Parameters.AddWithValue("@ErrorCondition", null);
			entryCommand.Parameters.AddWithValue("@TransactionID", null);
			entryCommand.Parameters.AddWithValue("@TopLevel", null);
			entryCommand.Parameters.AddWithValue("@DatabaseName", null);
			entryCommand.Parameters.AddWithValue("@StartTimeTicks", null);

			stackTraceEntryCommand = writeConnection.CreateCommand();
			stackTraceEntryCommand.CommandText = "Prf_spInsertSqlStackTrace";
			stackTraceEntryCommand.CommandType = CommandType.StoredProcedure;
			stackTraceEntryCommand.Parameters.AddWithValue("@StackTraceHash", null);
			stackTraceEntryCommand.Parameters.AddWithValue("@StackTrace", null);

			clearCommand = writeConnection.CreateCommand();
			clearCommand.CommandText = "Prf_spClearSqlTrace";
			clearCommand.CommandType = CommandType.StoredProcedure;

			insertRefCommand = writeConnection.CreateCommand();
			insertRefCommand.CommandText = "Prf_spInsertRef";
			insertRefCommand.CommandType = CommandType.StoredProcedure;
			insertRefCommand.Parameters.AddWithValue("@SqlEntryID", null);
			insertRefCommand.Parameters.AddWithValue("@CodeEntryID", null);
			insertRefCommand.Parameters.AddWithValue("@Depth", null);
		}
		/// <summary>
		/// Commands bound to readConnection; only their parameter values change between calls.
		/// </summary>
		private void CreateReadCommands()
		{
			refsCommand = readConnection.CreateCommand();
			refsCommand.CommandText = SelectRefs;
			refsCommand.Parameters.AddWithValue("@SqlEntryID", null);

			codeRefsCommand = readConnection.CreateCommand();
			codeRefsCommand.CommandText = SelectCodeRefs;
			codeRefsCommand.Parameters.AddWithValue("@CodeEntryID", null);
			codeRefsCommand.Parameters.AddWithValue("@Depth", null);

			findCommand = readConnection.CreateCommand();
			findCommand.CommandText = FindSqlTrace;
			findCommand.Parameters.AddWithValue("@EntryID", null);

			countCommand = readConnection.CreateCommand();
			countCommand.CommandText = CountSqlTrace;

			selectCommand = readConnection.CreateCommand();
			selectCommand.CommandText = SelectSqlTrace;
			selectCommand.Parameters.AddWithValue("@Index", null);
			selectCommand.Parameters.AddWithValue("@Length", null);
		}
		/// <summary>
		/// Called by Connect while holding writeConnection's lock, just before that connection is
		/// disposed.
		/// </summary>
		private void DestroyWriteCommands()
		{
			entryCommand.Dispose();
			stackTraceEntryCommand.Dispose();
			clearCommand.Dispose();
			insertRefCommand.Dispose();
		}
		private void DestroyReadCommands()
		{
			refsCommand.Dispose();
			codeRefsCommand.Dispose();
			findCommand.Dispose();
			countCommand.Dispose();
			selectCommand.Dispose();
		}

		internal RateTracker RateTracker
		{
			get { return rateTracker; }
		}

		/// <summary>
		/// Writes a batch in one transaction, so either every event, stack trace and reference in
		/// it is stored or none is. Only CombinedSqlProfilingEvent items are written; any other
		/// item is skipped. New rows raise the count, merged rows are collected so their cached
		/// entries can be invalidated once the lock is released, and references are written after
		/// all events.
		/// </summary>
		protected virtual void InsertInternal(ICollection data)
		{
			if (data.Count == 0)
				return;

			Hashtable refs = new Hashtable();
			ArrayList mergedIds = new ArrayList();

			lock (writeConnection)
			{
				int rowsAdded = 0;
				// The count is read under the write lock and only increased after commit, so a
				// failed batch leaves it unchanged.
				int currCount = (int)Count;

				FbTransaction transaction = null;
				try
				{
					// in order to allow the concurrent operation of combined and individual profilers we do all inserts in a transaction
					transaction = writeConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
					entryCommand.Transaction = transaction;
					insertRefCommand.Transaction = transaction;
					stackTraceEntryCommand.Transaction = transaction;
					// process all commands in execution order
					foreach (SqlProfilerData traceData in data)
					{
						// Other SqlProfilerData types get no row, but still count toward the rate
						// reported at the end.
						if (traceData is CombinedSqlProfilingEvent)
						{
							CombinedSqlProfilingEvent data2 = (CombinedSqlProfilingEvent)traceData;

							// calculate the hash code of the stack trace
							string stackTraceHash = SqlProfilerDataStore.GetHash(data2.StackTrace);

							// add the actual data
							entryCommand.Parameters["@EntryID"].Value = data2.OperationID.ToString("B");
							// EntryID above uses the "B" Guid format, braces included, which is
							// exactly 38 characters and fits the char(38) column.
							entryCommand.Parameters["@CommandText"].Value = data2.CommandText;
							entryCommand.Parameters["@RawCommandText"].Value = data2.RawCommandText;
							entryCommand.Parameters["@CommandTimeout"].Value = data2.CommandTimeout;
							entryCommand.Parameters["@StackTraceHash"].Value = stackTraceHash;
							entryCommand.Parameters["@StartTime"].Value = data2.StartTime;
							entryCommand.Parameters["@Duration"].Value = data2.Duration;
							entryCommand.Parameters["@ProcessName"].Value = data2.ProcessName;
							entryCommand.Parameters["@ThreadID"].Value = data2.ThreadID;
							entryCommand.Parameters["@ErrorCondition"].Value = data2.ErrorCondition;
							// A null TransactionID is stored as an empty string because the column
							// is NOT NULL.
							entryCommand.Parameters["@TransactionID"].Value = data2.TransactionID == null ? String.Empty : data2.TransactionID;
							// An event with no code blocks is marked top-level; the column is
							// indexed for that flag.
							entryCommand.Parameters["@TopLevel"].Value = data2.CodeBlocks == null || data2.CodeBlocks.Length == 0;
							entryCommand.Parameters["@DatabaseName"].Value = data2.DatabaseName;
							// Ticks are stored next to the timestamp; ReadData rebuilds StartTime
							// from this value, not from the timestamp column.
							entryCommand.Parameters["@StartTimeTicks"].Value = data2.StartTime.Ticks;
							// A positive result is a new RowID. Zero or less is minus the RowID of
							// an existing row that was merged into, so -7 records RowID 7.
							int newRowID = Convert.ToInt32(entryCommand.ExecuteScalar());
							if (newRowID > 0)
							{
								rowsAdded++;
							}
							else
							{
								mergedIds.Add(-newRowID);
							}

							// add the stack trace if it has not been seen before
							if (!stackTraces.Contains(stackTraceHash))
							{
								// The procedure also skips a hash that is already stored, so the
								// in-memory set only saves round trips for hashes seen before.
								stackTraceEntryCommand.Parameters["@StackTraceHash"].Value = stackTraceHash;
								stackTraceEntryCommand.Parameters["@StackTrace"].Value = data2.StackTrace;
								stackTraceEntryCommand.ExecuteNonQuery();

								// The hash is marked before the commit; the rollback path clears
								// the whole set, so no hash stays marked for a trace that was
								// never stored.
								stackTraces[stackTraceHash] = stackTraceHash;
							}

							// if there are code references, save those too
							if (newRowID > 0)
							{
								// Only newly inserted events get references; a merged event keeps
								// the references written when it was first stored.
								if (data2.CodeBlocks != null && data2.CodeBlocks.Length > 0)
								{
									refs[data2.OperationID] = data2.CodeBlocks;
								}
							}
						}
					}

					// now add references to code blocks involved for the non-top-level (costlier) calls
					foreach (DictionaryEntry dictEntry in refs)
					{
						// Keys are event OperationIDs and values their CodeBlocks arrays, as
						// stored in the loop above.
						Guid id = (Guid)dictEntry.Key;
						Guid[] codeRefs = (Guid[])dictEntry.Value;

						insertRefCommand.Parameters["@SqlEntryID"].Value = id.ToString("B");

						for (int i = 0; i < codeRefs.Length; ++i)
						{
							insertRefCommand.Parameters["@CodeEntryID"].Value = codeRefs[i].ToString("B");
							// Depth is the position in CodeBlocks, so the first block gets depth
							// 0. Prf_spInsertRef ignores a pair that already exists, so for blocks
							// A, B, A the first A keeps depth 0, B gets 1 and the second A is
							// dropped.
							insertRefCommand.Parameters["@Depth"].Value = i;
							insertRefCommand.ExecuteNonQuery();
						}
					}

					transaction.Commit();
					transaction = null;

					// Merged rows reuse existing RowIDs and leave the count unchanged.
					if (rowsAdded > 0)
					{
						SetCount(currCount + rowsAdded);
					}
				}
				finally
				{
					if (transaction != null)
					{
						// Cached hashes may name stack traces that the rollback removes.
						stackTraces.Clear();
						transaction.Rollback();
					}
				}
			}
			// Runs outside the write lock, after the commit, so that the cache is not locked while
			// a database connection is held.
			foreach (int mergedId in mergedIds)
			{
				// A merged RowID r is cached at zero-based index r - 1, the same mapping
				// RetrieveRangeNoCache uses; RowID 7 invalidates index 6.
				Cache.Invalidate(mergedId - 1);
			}
			// The whole batch size is reported, including merged and skipped items.
			rateTracker.Notify(data.Count);
		}

		/// <summary>
		/// Prf_spUpdateCount sets the counter to the highest RowID, or 0 for an empty table, and
		/// returns that value, so the count is the top RowID rather than a COUNT(*). Cached pages
		/// are dropped because the count they were read under may have changed.
		/// </summary>
		internal void UpdateCount()
		{
			lock (writeConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = writeConnection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
					long count;
					using (FbCommand command = writeConnection.CreateCommand())
					{
						command.Transaction = transaction;
						command.CommandText = "Prf_spUpdateCount";
						command.CommandType = CommandType.StoredProcedure;
						// Convert.ToInt64 handles whichever integer type the provider returns for
						// the procedure's int output.
						count = Convert.ToInt64(command.ExecuteScalar());
					}
					transaction.Commit();
					transaction = null;
					SetCount(count);
					// Cache is still null while the constructor's Connect call runs.
					if (Cache != null)
					{
						Cache.ClearCache();
					}
				}
				finally
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
				}
			}
		}

		/// <summary>
		/// Stored IDs use the 38-character braced form, which the Guid constructor accepts.
		/// </summary>
		internal Guid GetGuid(FbDataReader reader, int index)
		{
			string value = reader.GetString(index);
			return new Guid(value);
		}

		/// <summary>
		/// Column positions must follow the select lists of SelectSqlTrace and SelectCodeRefs,
		/// which both use the same order.
		/// </summary>
		internal SqlProfilerData ReadData(FbDataReader reader)
		{
			Guid operationID = GetGuid(reader, 0);
			string commandText = reader.GetString(1);
			string rawCommandText = reader.GetString(2);
			int commandTimeout = reader.GetInt32(3);
			string stackTrace = reader.GetString(4);
			// StartTime is rebuilt from the stored Ticks value in column 5; the timestamp column
			// is not read.
			DateTime startTime = new DateTime(reader.GetInt64(5));
			double duration = reader.GetDouble(6);
			string processName = reader.GetString(7);
			int threadID = reader.GetInt32(8);
			string errorCondition = reader.GetString(9);
			string transactionID = reader.GetString(10);
			string databaseName = reader.GetString(11);
			// Code blocks start out empty; AttachRefs replaces the event when references exist.
			SqlProfilerData data = new CombinedSqlProfilingEvent(operationID, commandText, rawCommandText, commandTimeout, stackTrace, startTime, processName, threadID, (Guid[])new Guid[0], duration, errorCondition, transactionID, databaseName);
			return data;
		}

		/// <summary>
		/// Returns RowID - 1, the zero-based index that the paging methods use. When no row has
		/// this ID the result stays 0, so the method returns -1.
		/// </summary>
		public override int OperationIDToIndex(Guid operationID)
		{
			int result = 0;
			lock (readConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = readConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					findCommand.Transaction = transaction;
					findCommand.Parameters["@EntryID"].Value = operationID.ToString("B");
					using (FbDataReader reader = findCommand.ExecuteReader(CommandBehavior.SingleRow))
					{
						if (reader.Read())
						{
							result = reader.GetInt32(0);
						}
					}
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
				}
			}
			// For example, a row stored as RowID 1 is index 0.
			return result - 1;
		}

		/// <summary>
		/// Tries up to three times like Insert, except that reconnect failures are never rethrown.
		/// If the read connection stays closed on all three tries the result is null; a query
		/// failure on the third try is rethrown.
		/// </summary>
		protected override SqlProfilerData[] RetrieveRangeNoCache(int index, int length)
		{
			for (int n = 0; n < 3; ++n)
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
						if (n >= 2)
							throw;
						continue;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Returns the events at zero-based indexes index to index + length - 1, with their code
		/// references attached in the same transaction. Fewer events come back when the range runs
		/// past the last RowID.
		/// </summary>
		private SqlProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
		{
			ArrayList data = new ArrayList();

			lock (readConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = readConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					selectCommand.Transaction = transaction;
					// The zero-based index becomes a 1-based RowID: index 0 and length 50 select
					// RowIDs 1 to 50.
					selectCommand.Parameters["@Index"].Value = index + 1;
					selectCommand.Parameters["@Length"].Value = length;
					using (FbDataReader reader = selectCommand.ExecuteReader())
					{
						while (reader.Read())
						{
							SqlProfilerData sqlData = ReadData(reader);
							data.Add(sqlData);
						}
					}
					// Runs inside the same transaction and under the same lock, since the
					// single-event path uses the shared refsCommand.
					AttachRefs(data, transaction);
					transaction.Commit();
					transaction = null;

					return (SqlProfilerData[])data.ToArray(typeof(SqlProfilerData));
				}
				finally
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
				}
			}
		}

		/// <summary>
		/// Replaces events in the list, in place, with copies that carry their code references.
		/// Fewer than 10 events are looked up one query each; larger lists are queried in batches
		/// of 500 IDs. An event with no references keeps its original instance.
		/// </summary>
		private void AttachRefs(IList data, FbTransaction transaction)
		{
			// For example, 9 events make 9 queries, while 1200 events make three batched queries
			// starting at positions 0, 500 and 1000.
			if (data.Count < 10)
			{
				for (int n = 0; n < data.Count; ++n)
				{
					data[n] = AttachRefs((CombinedSqlProfilingEvent)data[n], transaction);
				}
			}
			else
			{
				Guid[] guids = new Guid[data.Count];
				for (int n = 0; n < data.Count; ++n)
				{
					guids[n] = ((CombinedSqlProfilingEvent)data[n]).OperationID;
				}
				// Each batch builds its own lookup from SqlEntryID to the list of CodeEntryIDs,
				// which arrive in depth order thanks to the ORDER BY.
				for (int n = 0; n < data.Count; n += 500)
				{
					string idList = CompactEventIDs(guids, n, 500);
					Hashtable refs = new Hashtable();
					using (FbCommand command = readConnection.CreateCommand())
					{
						command.CommandText = string.Format(SelectRefsBatched, idList);
						command.Transaction = transaction;
						using (FbDataReader reader = command.ExecuteReader())
						{
							while (reader.Read())
							{
								Guid keyGuid = GetGuid(reader, 0);
								Guid valueGuid = GetGuid(reader, 1);
								ArrayList valueIDs = (ArrayList)refs[keyGuid];
								if (valueIDs == null)
								{
									valueIDs = new ArrayList();
									refs[keyGuid] = valueIDs;
								}
								valueIDs.Add(valueGuid);
							}
						}
					}
					// Walks only the events of this batch; for the last batch of 1200 that is
					// positions 1000 to 1199.
					for (int m = n; m < data.Count && m < (n + 500); ++m)
					{
						CombinedSqlProfilingEvent evntMap = (CombinedSqlProfilingEvent)data[m];
						ArrayList valueIDs = (ArrayList)refs[evntMap.OperationID];
						if (valueIDs != null)
						{
							// Events are rebuilt rather than changed because the code blocks are
							// passed to the constructor; the other fields are copied unchanged.
							data[m] = new CombinedSqlProfilingEvent(evntMap.OperationID, evntMap.CommandText, evntMap.RawCommandText, evntMap.CommandTimeout, evntMap.StackTrace, evntMap.StartTime, evntMap.ProcessName, evntMap.ThreadID, (Guid[])valueIDs.ToArray(typeof(Guid)), evntMap.Duration, evntMap.ErrorCondition, evntMap.TransactionID, evntMap.DatabaseName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds a comma-separated list of quoted braced GUIDs for an SQL IN clause, taking length
		/// items from index and stopping early at the end of the list. Two IDs give
		/// '{...}','{...}'.
		/// </summary>
		private static string CompactEventIDs(IList eventIDs, int index, int length)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = index; i < index + length; ++i)
			{
				if (i < 0 || i >= eventIDs.Count) break;	// length exceeds range (happens with last data page).

				Guid eventID = (Guid)eventIDs[i];
				if (sb.Length > 0) sb.Append(",");
				sb.Append('\'');
				sb.Append(eventID.ToString("B"));
				sb.Append('\'');
			}
			return sb.ToString();
		}

		/// <summary>
		/// Reads one event's references in depth order through the shared refsCommand, so the
		/// caller must hold the readConnection lock and pass its open transaction.
		/// </summary>
		private CombinedSqlProfilingEvent AttachRefs(CombinedSqlProfilingEvent data, FbTransaction transaction)
		{
			ArrayList refs = new ArrayList();

			refsCommand.Transaction = transaction;
			refsCommand.Parameters["@SqlEntryID"].Value = data.OperationID.ToString("B");
			using (FbDataReader reader = refsCommand.ExecuteReader())
			{
				while (reader.Read())
				{
					refs.Add(GetGuid(reader, 0));
				}
			}
			// The event is returned unchanged when it has no references, so callers can assign the
			// result back in every case.
			if (refs.Count > 0)
			{
				return new CombinedSqlProfilingEvent(data.OperationID, data.CommandText, data.RawCommandText, data.CommandTimeout, data.StackTrace, data.StartTime, data.ProcessName, data.ThreadID, (Guid[])refs.ToArray(typeof(Guid)), data.Duration, data.ErrorCondition, data.TransactionID, data.DatabaseName);
			}
			else
			{
				return data;
			}
		}

		/// <summary>
		/// -1 means any depth.
		/// </summary>
		public override int CountChildren(Guid codeEntryID)
		{
			return CountChildren(codeEntryID, -1);
		}
		/// <summary>
		/// Counts the SQL events that reference this code entry. The (SqlEntryID, CodeEntryID)
		/// primary key allows at most one row per event. A depthLimit of 0 counts only events whose
		/// first code block is this entry, and -1 counts all.
		/// </summary>
		public override int CountChildren(Guid codeEntryID, int depthLimit)
		{
			int result = 0;
			lock (readConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = readConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					using (FbCommand countCmd = readConnection.CreateCommand())
					{
						countCmd.Transaction = transaction;
						// The depth condition is added only when a limit is given, which matches
						// the @Depth=-1 rule in SelectCodeRefs.
						countCmd.CommandText = "SELECT COUNT(*) FROM Prf_SqlCodeRefs WHERE CodeEntryID='" + codeEntryID.ToString("B") + "'" + (depthLimit != -1 ? " AND Depth<=" + depthLimit : String.Empty);
						result = Convert.ToInt32(countCmd.ExecuteScalar());
					}
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Returns the SQL events that reference the code entry within depthLimit, in RowID order,
		/// each with its full reference list. The result is null, not an empty array, when nothing
		/// matches.
		/// </summary>
		public override SqlProfilerData[] RetrieveChildren(Guid codeEntryID, int depthLimit)
		{
			ArrayList data = new ArrayList();

			lock (readConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = readConnection.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);
					codeRefsCommand.Transaction = transaction;
					codeRefsCommand.Parameters["@CodeEntryID"].Value = codeEntryID.ToString("B");
					codeRefsCommand.Parameters["@Depth"].Value = depthLimit;
					using (FbDataReader reader = codeRefsCommand.ExecuteReader())
					{
						while (reader.Read())
						{
							SqlProfilerData sqlData = ReadData(reader);
							data.Add(sqlData);
						}
					}
					// The empty case still commits before returning, so the finally block has no
					// transaction to roll back.
					if (data.Count == 0)
					{
						transaction.Commit();
						transaction = null;
						return null;
					}
					// for each of these, we need to find the initial reference
					if (data.Count > 0)
					{
						for (int n = 0; n < data.Count; ++n)
						{
							CombinedSqlProfilingEvent computed = (CombinedSqlProfilingEvent)data[n];
							data[n] = AttachRefs(computed, transaction);
						}
					}
					transaction.Commit();
					transaction = null;
					return (SqlProfilerData[])data.ToArray(typeof(SqlProfilerData));
				}
				finally
				{
					if (transaction != null)
					{
						transaction.Rollback();
					}
				}
			}
		}

		/// <summary>
		/// -1 returns references at every depth.
		/// </summary>
		public override SqlProfilerData[] RetrieveChildren(Guid codeEntryID)
		{
			return RetrieveChildren(codeEntryID, -1);
		}

		/// <summary>
		/// Disposes the base class first, then closes both connections in the finally block, so
		/// they are released even when the base Dispose throws.
		/// </summary>
		public override void Dispose()
		{
			try
			{
				base.Dispose();
			}
			finally
			{
				// Errors while disposing either connection are swallowed, so Dispose only throws
				// what the base Dispose threw.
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
				catch { }
			}
		}
	}
}
