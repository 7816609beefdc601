/*
 * Stores profiled SQL command events in SQL Server tables and reads them back either by position
 * or by the code block that issued them. Connect opens one read connection and one write
 * connection, builds reusable commands on each, creates or upgrades the schema, and then loads the
 * row count; later operations reuse those commands under a lock on the connection that owns them.
 * Each insert batch runs in one write transaction, and every new event gets the next RowID from a
 * stored procedure, so a list index equals RowID minus one. Reads run under ReadUncommitted,
 * rebuild events from rows, and then attach each event's code-block references in depth order.
 * Clear drops the data tables and reruns schema setup.
 */
#define TRACE

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using Brareza.Profiling.Support;

namespace Brareza.Profiling.SQLProfiling
{
    /// <summary>
    /// Keeps one read SqlConnection and one write SqlConnection. Each connection object is also the
    /// lock that guards the commands bound to it, because those commands are shared and their
    /// parameter values are overwritten on every call.
    /// </summary>
    public class SqlServerDataStoreSql : SqlProfilerDataStore
    {
        /// <summary>
        /// Returns 1 only when all four tables, the row-ID procedure and the bigint StartTimeTicks
        /// column exist. Any missing piece yields 0, and InitializeDatabase then upgrades or
        /// rebuilds the schema.
        /// </summary>
        private const string SqlSchemaApplied = "\r\n\t\t\tif \r\n\t\t\t\tnot exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or\r\n\t\t\t\tnot exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlCodeRefs]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or\r\n\t\t\t\tnot exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlStackTraces]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or\r\n\t\t\t\tnot exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_Configuration]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or\r\n\t\t\t\tnot exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextSqlRowID]') ) or\r\n                not exists (select 1 from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=N'Prf_SqlTrace' and COLUMN_NAME=N'StartTimeTicks' and DATA_TYPE=N'bigint')\r\n\t\t\t\t\t\t\r\n\t\t\t\tselect 0;\r\n\t\t\telse\r\n\t\t\t\tselect 1;\r\n\t\t\t";

        /// <summary>
        /// Drops and recreates the three data tables and drops the row-ID procedure, so every
        /// stored event is lost. Prf_Configuration is kept if present, but its 'SQL' row is created
        /// or reset to CurrRowID 0, so the next RowID handed out is 1. The procedure is recreated
        /// separately from SqlSchemaProcsAndFunctions.
        /// </summary>
        private const string SqlSchema = "\r\n\t\t\tif exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t\t\t\tDROP TABLE dbo.Prf_SqlTrace;\r\n\r\n\t\t\tif exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlCodeRefs]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t\t\t\tDROP TABLE dbo.Prf_SqlCodeRefs;\r\n\r\n\t\t\tif exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_SqlStackTraces]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t\t\t\tDROP TABLE dbo.Prf_SqlStackTraces;\r\n\r\n\t\t\tif exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextSqlRowID]'))\r\n\t\t\t\tDROP PROCEDURE dbo.Prf_spNextSqlRowID;\r\n\r\n\t\t\tCREATE TABLE dbo.Prf_SqlTrace (\r\n\t\t\t\tRowID int PRIMARY KEY NOT NULL , \r\n\t\t\t\tEntryID uniqueidentifier NOT NULL ,\r\n\t\t\t\tCommandText ntext NOT NULL ,\r\n\t\t\t\tRawCommandText ntext NOT NULL ,\r\n\t\t\t\tCommandTimeout int NOT NULL ,\r\n\t\t\t\tStackTraceHash char (40) NOT NULL ,\r\n\t\t\t\tStartTime datetime NOT NULL ,\r\n\t\t\t\tDuration float NOT NULL ,\r\n\t\t\t\tProcessName nvarchar (128) NOT NULL ,\r\n\t\t\t\tThreadID int NOT NULL ,\r\n\t\t\t\tErrorCondition ntext NOT NULL ,\r\n\t\t\t\tTransactionID nvarchar (128) NOT NULL ,\r\n\t\t\t\tTopLevel bit NOT NULL ,\r\n\t\t\t\tDatabaseName nvarchar (128) NOT NULL ,\r\n                StartTimeTicks bigint NOT NULL\r\n\t\t\t);\r\n\r\n\t\t\tCREATE INDEX Prf_IEntryID ON dbo.Prf_SqlTrace ( EntryID );\r\n\t\t\tCREATE INDEX Prf_ITopLevel ON dbo.Prf_SqlTrace ( TopLevel );\r\n\t\t\t\r\n\t\t\tCREATE TABLE dbo.Prf_SqlCodeRefs (\r\n\t\t\t\tSqlEntryID uniqueidentifier NOT NULL ,\r\n\t\t\t\tCodeEntryID uniqueidentifier NOT NULL ,\r\n\t\t\t\tDepth int NOT NULL ,\r\n\t\t\t\tPRIMARY KEY ( SqlEntryID, CodeEntryID )\r\n\t\t\t);\r\n\r\n\t\t\tCREATE INDEX Prf_ISqlEntryID ON dbo.Prf_SqlCodeRefs ( SqlEntryID );\r\n\t\t\tCREATE INDEX Prf_ICodeEntryID ON dbo.Prf_SqlCodeRefs ( CodeEntryID );\r\n\r\n\t\t\tCREATE TABLE dbo.Prf_SqlStackTraces (\r\n\t\t\t\tHash char (40) PRIMARY KEY NOT NULL ,\r\n\t\t\t\tStackTrace ntext NOT NULL\r\n\t\t\t);\r\n\r\n\t\t\tif not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_Configuration]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)\r\n\t\t\tbegin\r\n\t\t\t\tCREATE TABLE dbo.Prf_Configuration (\r\n\t\t\t\t\tCategory varchar (32) PRIMARY KEY NOT NULL ,\r\n\t\t\t\t\tCurrRowID int NOT NULL \r\n\t\t\t\t);\r\n\t\t\t\tINSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('SQL', 0);\r\n\t\t\tend\r\n\t\t\telse\r\n\t\t\tbegin\r\n\t\t\t\tif not exists ( select top 1 * from dbo.Prf_Configuration where Category = 'SQL' )\r\n\t\t\t\t\tINSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('SQL', 0);\r\n\t\t\t\telse\r\n\t\t\t\t\tUPDATE dbo.Prf_Configuration SET CurrRowID=0 WHERE Category='SQL';\r\n\t\t\tend;\r\n\t\t\t";

        private const string SelectSqlTrace = "SELECT a.EntryID, a.CommandText, a.RawCommandText, a.CommandTimeout, b.StackTrace, a.StartTimeTicks, a.Duration, a.ProcessName, a.ThreadID, a.ErrorCondition, a.TransactionID, a.DatabaseName FROM Prf_SqlTrace a JOIN Prf_SqlStackTraces b ON a.StackTraceHash = b.Hash WHERE a.RowID >= @Index AND a.RowID < (@Index + @Length) ORDER BY a.RowID ASC";

        /// <summary>
        /// Upsert keyed on EntryID. A new event takes the next RowID from Prf_spNextSqlRowID, and
        /// that positive RowID is returned. For an event already stored, only Duration,
        /// ErrorCondition and TransactionID are updated, and its RowID comes back negated. For
        /// example, resending the event at RowID 42 returns -42, which InsertInternal treats as an
        /// update.
        /// </summary>
        private const string InsertSqlTrace = "IF NOT EXISTS( SELECT 1 FROM Prf_SqlTrace WHERE EntryID=@EntryID ) BEGIN DECLARE @RowID INT; EXECUTE @RowID = Prf_spNextSqlRowID; INSERT INTO Prf_SqlTrace (RowID, EntryID, CommandText, RawCommandText, CommandTimeout, StackTraceHash, StartTime, Duration, ProcessName, ThreadID, ErrorCondition, TransactionID, TopLevel, DatabaseName, StartTimeTicks) VALUES (@RowID, @EntryID, @CommandText, @RawCommandText, @CommandTimeout, @StackTraceHash, @StartTime, @Duration, @ProcessName, @ThreadID, @ErrorCondition, @TransactionID, @TopLevel, @DatabaseName, @StartTimeTicks); SELECT @RowID; END ELSE BEGIN UPDATE Prf_SqlTrace SET Duration=@Duration,ErrorCondition=@ErrorCondition,TransactionID=@TransactionID WHERE EntryID=@EntryID; SELECT TOP 1 InvRowID=-RowID FROM Prf_SqlTrace WHERE EntryID=@EntryID; END";

        /// <summary>
        /// Each stack trace is stored once per hash and shared by every trace row whose
        /// StackTraceHash matches.
        /// </summary>
        private const string InsertSqlTraceStack = "IF NOT EXISTS( SELECT 1 FROM Prf_SqlStackTraces WHERE Hash=@StackTraceHash ) INSERT INTO Prf_SqlStackTraces (Hash, StackTrace) VALUES (@StackTraceHash, @StackTrace)";

        /// <summary>
        /// Drops the tables rather than deleting rows, so Clear has to call InitializeDatabase
        /// afterwards to recreate them.
        /// </summary>
        private const string ClearSqlTrace = "DROP TABLE Prf_SqlTrace; DROP TABLE Prf_SqlCodeRefs; DROP TABLE Prf_SqlStackTraces; UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'SQL'";

        private SqlConnection readConnection;
        private SqlConnection writeConnection;
        private SqlCommand entryCommand;
        private SqlCommand stackTraceEntryCommand;
        private SqlCommand clearCommand;
        private SqlCommand refsCommand;
        private SqlCommand insertRefCommand;
        private SqlCommand codeRefsCommand;
        private SqlCommand findCommand;
        private SqlCommand countCommand;
        private SqlCommand selectCommand;
        private RateTracker rateTracker;
        /// <summary>
        /// Hashes of stack traces this instance has written, used as a set (key and value are the
        /// same string) so InsertSqlTraceStack is not run again for a known hash.
        /// </summary>
        private Hashtable stackTraces = new Hashtable();

        private string CountSqlTrace = "SELECT COUNT(*) FROM Prf_SqlTrace";
        /// <summary>
        /// Ordering by Depth returns the code-block IDs in the order they had in the event's
        /// CodeBlocks array.
        /// </summary>
        private string SelectRefs = "SELECT CodeEntryID FROM Prf_SqlCodeRefs WHERE SqlEntryID = @SqlEntryID ORDER BY Depth ASC";
        /// <summary>
        /// {0} receives the comma-separated quoted GUID literals built by CompactEventIDs. Ordering
        /// by SqlEntryID and then Depth keeps each event's references in array order.
        /// </summary>
        private string SelectRefsBatched = "SELECT SqlEntryID, CodeEntryID FROM Prf_SqlCodeRefs WHERE SqlEntryID IN ({0}) ORDER BY SqlEntryID, Depth ASC";
        /// <summary>
        /// Depth is the position of the code block in the event's CodeBlocks array. The existence
        /// check turns a repeated pair into a no-op.
        /// </summary>
        private string InsertRef = "IF NOT EXISTS( SELECT 1 FROM Prf_SqlCodeRefs WHERE SqlEntryID = @SqlEntryID AND CodeEntryID = @CodeEntryID ) INSERT INTO Prf_SqlCodeRefs (SqlEntryID, CodeEntryID, Depth) VALUES (@SqlEntryID, @CodeEntryID, @Depth)";
        private string SelectCodeRefs = "SELECT a.EntryID, a.CommandText, a.RawCommandText, a.CommandTimeout, b.StackTrace, a.StartTimeTicks, a.Duration, a.ProcessName, a.ThreadID, a.ErrorCondition, a.TransactionID, a.DatabaseName FROM Prf_SqlTrace a JOIN Prf_SqlStackTraces b ON a.StackTraceHash = b.Hash WHERE a.EntryID IN (SELECT SqlEntryID FROM Prf_SqlCodeRefs WHERE CodeEntryID=@CodeEntryID AND (@Depth=-1 OR Depth<=@Depth)) ORDER BY a.RowID";
        private string FindSqlTrace = "SELECT RowID FROM Prf_SqlTrace WHERE EntryID=@EntryID";

        private static readonly DateTime SchemaLastModified = new DateTime(2008, 6, 6, 14, 0, 0, 0);

        /// <summary>
        /// Run one at a time after SqlSchema, which drops the procedure first so CREATE PROC does
        /// not collide with an existing one. Prf_spNextSqlRowID increments the 'SQL' counter and
        /// returns the new value; for example, CurrRowID 7 becomes 8 and 8 is returned.
        /// </summary>
        private static readonly string[] SqlSchemaProcsAndFunctions = new string[]
        {
            "CREATE PROC dbo.[Prf_spNextSqlRowID]\r\n\t\t\tAS\r\n\t\t\tBEGIN\r\n\r\n\t\t\tDECLARE @nextRowID int\r\n\t\t\tSELECT @nextRowID = (SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'SQL')\r\n\r\n\t\t\tSET @nextRowID = @nextRowID + 1;\r\n\r\n\t\t\tUPDATE Prf_Configuration SET CurrRowID = @nextRowID WHERE Category = 'SQL'\r\n\r\n\t\t\tRETURN (@nextRowID)\r\n\t\t\tEND"
        };

        /// <summary>
        /// Cached probe result shared by all instances: 0 means not yet probed, 1 means reachable
        /// and 2 means the probe failed. Once it is set to 1 or 2, nothing in this class resets it,
        /// so the server is probed at most once.
        /// </summary>
        private static int sqlServerAvailableState = 0;

        /// <summary>
        /// Connect runs before Cache is assigned, so UpdateCount inside it sees a null Cache and
        /// skips clearing it.
        /// </summary>
        public SqlServerDataStoreSql()
        {
            rateTracker = new RateTracker(typeof(SqlServerDataStoreSql));
            rateTracker.Reset();
            Connect();
            Cache = new ProfilerDataStoreCache(this);
        }

        public SqlConnection ReadConnection
        {
            get { return readConnection; }
        }

        public SqlConnection WriteConnection
        {
            get { return writeConnection; }
        }

        internal RateTracker RateTracker
        {
            get { return rateTracker; }
        }

        public static bool SqlServerAvailable
        {
            get
            {
                if (sqlServerAvailableState == 0)
                {
                    // Any exception while creating or opening the test connection counts as
                    // unavailable. The test connection is disposed as soon as the probe succeeds.
                    try
                    {
                        using (SqlConnection connection = ConnectionSupport.CreateConnection())
                        {
                            if (connection.State != ConnectionState.Open)
                            {
                                connection.Open();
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

        /// <summary>
        /// Disposes any existing commands and connections under their own locks, so a caller
        /// already holding one of those locks finishes first. It then opens a new read connection
        /// and a new write connection, binds the commands to them, brings the schema up to date and
        /// loads the count, in that order.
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

            SqlConnection newReadConnection = ConnectionSupport.CreateConnection();

            if (newReadConnection == null)
            {
                // A null from CreateConnection becomes an exception, which Insert and
                // RetrieveRangeNoCache trace and then retry.
                throw new Exception("Database unavailable.");
            }

            lock (newReadConnection)
            {
                readConnection = newReadConnection;

                if (readConnection.State != ConnectionState.Open)
                {
                    readConnection.Open();
                }

                SqlConnection newWriteConnection = ConnectionSupport.CreateConnection();

                if (newWriteConnection == null)
                {
                    throw new Exception("Database unavailable.");
                }

                lock (newWriteConnection)
                {
                    writeConnection = newWriteConnection;

                    if (writeConnection.State != ConnectionState.Open)
                    {
                        writeConnection.Open();
                    }

                    CreateReadCommands();
                    CreateWriteCommands();
                    InitializeDatabase();
                    UpdateCount();
                }
            }

            // Reads the counter that UpdateCount has just set to max(RowID), so Count equals the
            // highest RowID; for example, it is 250 when rows 1 to 250 exist.
            lock (readConnection)
            {
                using (SqlCommand command = readConnection.CreateCommand())
                {
                    command.CommandText = "SELECT CurrRowID FROM Prf_Configuration WHERE Category='SQL'";
                    SetCount(Convert.ToInt64(command.ExecuteScalar()));
                }
            }
        }

        /// <summary>
        /// Holds both connection locks so that no insert or read runs while the schema is checked
        /// or rebuilt.
        /// </summary>
        private void InitializeDatabase()
        {
            lock (readConnection)
            {
                lock (writeConnection)
                {
                    using (SqlCommand command = readConnection.CreateCommand())
                    {
                        command.CommandText = SqlSchemaApplied;
                        // A result of 1 means the schema is complete and nothing needs to change.
                        int applied = Convert.ToInt32(command.ExecuteScalar());

                        if (applied == 1)
                        {
                            return;
                        }

                        // The column upgrade is tried first so stored events survive when only
                        // StartTimeTicks is missing. If it throws, for example because
                        // Prf_SqlTrace does not exist and ALTER TABLE fails, the exception is
                        // swallowed and execution falls through to the full rebuild below.
                        try
                        {
                            EnsureLatestSchema(writeConnection);
                            return;
                        }
                        catch
                        {
                        }
                    }

                    // Full rebuild on the write connection; it discards all stored events.
                    using (SqlCommand schemaCommand = writeConnection.CreateCommand())
                    {
                        schemaCommand.CommandText = SqlSchema;
                        schemaCommand.ExecuteNonQuery();
                    }

                    foreach (string procedure in SqlSchemaProcsAndFunctions)
                    {
                        using (SqlCommand procedureCommand = writeConnection.CreateCommand())
                        {
                            procedureCommand.CommandText = procedure;
                            procedureCommand.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds StartTimeTicks to an existing Prf_SqlTrace and fills it from the datetime StartTime
        /// column. It returns at once when the column already exists.
        /// </summary>
        private void EnsureLatestSchema(SqlConnection writeConnection)
        {
            using (SqlCommand command = writeConnection.CreateCommand())
            {
                command.CommandText = "select 1 from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME=N'Prf_SqlTrace' and COLUMN_NAME=N'StartTimeTicks' and DATA_TYPE=N'bigint'";

                // ExecuteScalar returns null when the query yields no row, which means the column
                // is absent.
                if (command.ExecuteScalar() != null)
                {
                    return;
                }

                // Default(0) allows a NOT NULL column to be added to a table that already holds
                // rows; the loop below replaces those zeros.
                command.CommandText = "ALTER TABLE Prf_SqlTrace ADD StartTimeTicks bigint NOT NULL Default(0)";
                command.ExecuteNonQuery();

                bool moreRows = true;
                int lastRowID = -1;

                // Keyset paging: each pass reads up to 10000 rows with a RowID above the last one
                // seen. With 25000 rows, three passes cover 10000, 10000 and 5000 rows, and a
                // fourth reads none and ends the loop. Starting at -1 includes every RowID, since
                // RowIDs begin at 1.
                while (moreRows)
                {
                    moreRows = false;
                    command.CommandText = "SELECT TOP 10000 RowID, StartTime FROM Prf_SqlTrace WHERE RowID > @LastRowID ORDER BY RowID ASC";
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("@LastRowID", lastRowID);

                    List<int> rowIDs = new List<int>();
                    List<DateTime> startTimes = new List<DateTime>();

                    // The reader must close before the same command runs the updates, so the rows
                    // are buffered in the two lists first.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            rowIDs.Add(reader.GetInt32(0));
                            startTimes.Add(reader.GetDateTime(1));
                            moreRows = true;
                        }
                    }

                    if (moreRows)
                    {
                        for (int i = 0; i < rowIDs.Count; i++)
                        {
                            // Each row is updated on its own, setting StartTimeTicks to
                            // DateTime.Ticks of its stored StartTime.
                            command.CommandText = "UPDATE Prf_SqlTrace SET StartTimeTicks=@StartTimeTicks WHERE RowID=@RowID";
                            command.Parameters.Clear();
                            command.Parameters.AddWithValue("@StartTimeTicks", startTimes[i].Ticks);
                            command.Parameters.AddWithValue("@RowID", rowIDs[i]);
                            command.ExecuteNonQuery();
                        }

                        // The next pass continues after the highest RowID of this pass.
                        lastRowID = rowIDs[rowIDs.Count - 1];
                    }
                }
            }
        }

        /// <summary>
        /// Takes the cache lock, then the read lock, then the write lock, so reads and inserts
        /// through this instance wait while the tables are dropped and rebuilt.
        /// </summary>
        public sealed override void Clear()
        {
            lock (Cache.SyncRoot)
            {
                lock (readConnection)
                {
                    lock (writeConnection)
                    {
                        SqlTransaction transaction = null;

                        try
                        {
                            transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                            clearCommand.Transaction = transaction;
                            // The DROP TABLE statements and the counter reset commit together. If
                            // any of them fails, the finally block rolls back and the exception
                            // propagates without rebuilding the schema.
                            clearCommand.ExecuteNonQuery();
                            transaction.Commit();
                            transaction = null;

                            // Local state is reset only after the commit. Count goes to 0, the
                            // written-hash set is emptied so stack traces are written again into
                            // the new table, and cached events are dropped.
                            SetCount(0L);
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

                        // The tables are gone at this point, so InitializeDatabase's column
                        // upgrade fails and the full schema script recreates them. UpdateCount
                        // then syncs the counter, which stays 0.
                        InitializeDatabase();
                        UpdateCount();
                    }
                }
            }
        }

        /// <summary>
        /// Makes up to three attempts and reconnects when the write connection is closed. The error
        /// from the third failure, also a failure to reconnect, is rethrown.
        /// </summary>
        public sealed override void Insert(ICollection data)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                // Connect replaces both connections, so a reconnect from here also rebuilds the
                // read commands.
                if (writeConnection.State == ConnectionState.Closed)
                {
                    try
                    {
                        Connect();
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());
                        if (attempt >= 2)
                        {
                            throw;
                        }
                    }
                }

                // If reconnecting failed on an earlier attempt, the connection is still closed and
                // this attempt passes without trying the insert.
                if (writeConnection.State != ConnectionState.Closed)
                {
                    try
                    {
                        InsertInternal(data);
                    }
                    catch (Exception e)
                    {
                        Trace.WriteLine(e.ToString());

                        if (attempt >= 2)
                        {
                            throw;
                        }

                        continue;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Parameters are declared once with null values, and only their Value is replaced on each
        /// call. InsertInternal looks them up by name, so each name here must match both the SQL
        /// text and those lookups.
        /// </summary>
        private void CreateWriteCommands()
        {
            entryCommand = writeConnection.CreateCommand();
            entryCommand.CommandText = InsertSqlTrace;
            entryCommand.Parameters.AddWithValue("@EntryID", null);
            entryCommand.Parameters.AddWithValue("@CommandText", null);
            entryCommand.Parameters.AddWithValue("@RawCommandText", null);
            entryCommand.Parameters.AddWithValue("@CommandTimeout", null);
            entryCommand.Parameters.AddWithValue("@StackTraceHash", null);
            entryCommand.Parameters.AddWithValue("@StartTime", null);
            entryCommand.Parameters.AddWithValue("@StartTimeTicks", null);
            entryCommand.Parameters.AddWithValue("@Duration", null);
            entryCommand.Parameters.AddWithValue("@ProcessName", null);
            entryCommand.Parameters.AddWithValue("@ThreadID", null);
            entryCommand.Parameters.AddWithValue("@ErrorCondition", null);
            entryCommand.Parameters.AddWithValue("@TransactionID", null);
            entryCommand.Parameters.AddWithValue("@TopLevel", null);
            entryCommand.Parameters.AddWithValue("@DatabaseName", null);

            stackTraceEntryCommand = writeConnection.CreateCommand();
            stackTraceEntryCommand.CommandText = InsertSqlTraceStack;
            stackTraceEntryCommand.Parameters.AddWithValue("@StackTraceHash", null);
            stackTraceEntryCommand.Parameters.AddWithValue("@StackTrace", null);

            clearCommand = writeConnection.CreateCommand();
            clearCommand.CommandText = ClearSqlTrace;

            insertRefCommand = writeConnection.CreateCommand();
            insertRefCommand.CommandText = InsertRef;
            insertRefCommand.Parameters.AddWithValue("@SqlEntryID", null);
            insertRefCommand.Parameters.AddWithValue("@CodeEntryID", null);
            insertRefCommand.Parameters.AddWithValue("@Depth", null);
        }

        /// <summary>
        /// Read-side counterparts of the write commands. Each is reused, with its Transaction and
        /// parameter values reset per call while the read lock is held.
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
        /// Called by Connect before the old write connection is disposed; CreateWriteCommands
        /// rebuilds these commands for the new connection.
        /// </summary>
        private void DestroyWriteCommands()
        {
            entryCommand.Dispose();
            stackTraceEntryCommand.Dispose();
            clearCommand.Dispose();
            insertRefCommand.Dispose();
        }

        /// <summary>
        /// Called by Connect before the old read connection is disposed; CreateReadCommands
        /// rebuilds these commands afterwards.
        /// </summary>
        private void DestroyReadCommands()
        {
            refsCommand.Dispose();
            codeRefsCommand.Dispose();
            findCommand.Dispose();
            countCommand.Dispose();
            selectCommand.Dispose();
        }

        /// <summary>
        /// Writes a batch in one ReadCommitted transaction: first the trace rows, then the shared
        /// stack traces, then code-block references for newly inserted events. Items that are not
        /// CombinedSqlProfilingEvent are skipped. Count grows by the number of new rows only after
        /// the commit, and cache entries for updated rows are invalidated after the write lock is
        /// released.
        /// </summary>
        protected virtual void InsertInternal(ICollection data)
        {
            // An empty batch returns before a transaction is opened and is not reported to the
            // rate tracker.
            if (data.Count == 0)
            {
                return;
            }

            // Maps OperationID to CodeBlocks only for events this batch inserted. References are
            // written after all trace rows, and an updated event's existing references are left as
            // they were.
            Hashtable codeBlocksByEntry = new Hashtable();
            ArrayList updatedRows = new ArrayList();

            lock (writeConnection)
            {
                int insertedCount = 0;
                // Captured before the loop, so the new count is the previous count plus the
                // inserted rows; for example, 100 plus 3 new rows gives 103. Updates do not change
                // it.
                int previousCount = (int)Count;
                SqlTransaction transaction = null;

                try
                {
                    transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    // All three write commands must join the transaction. SqlClient rejects a
                    // command on a connection that has a pending local transaction unless the
                    // command's Transaction is set.
                    entryCommand.Transaction = transaction;
                    insertRefCommand.Transaction = transaction;
                    stackTraceEntryCommand.Transaction = transaction;

                    foreach (SqlProfilerData item in data)
                    {
                        if (!(item is CombinedSqlProfilingEvent))
                        {
                            continue;
                        }

                        CombinedSqlProfilingEvent sqlEvent = (CombinedSqlProfilingEvent)item;
                        string hash = SqlProfilerDataStore.GetHash(sqlEvent.StackTrace);

                        entryCommand.Parameters["@EntryID"].Value = sqlEvent.OperationID;
                        entryCommand.Parameters["@CommandText"].Value = sqlEvent.CommandText;
                        entryCommand.Parameters["@RawCommandText"].Value = sqlEvent.RawCommandText;
                        entryCommand.Parameters["@CommandTimeout"].Value = sqlEvent.CommandTimeout;
                        entryCommand.Parameters["@StackTraceHash"].Value = hash;
                        entryCommand.Parameters["@StartTime"].Value = sqlEvent.StartTime;
                        entryCommand.Parameters["@StartTimeTicks"].Value = sqlEvent.StartTime.Ticks;
                        entryCommand.Parameters["@Duration"].Value = sqlEvent.Duration;
                        entryCommand.Parameters["@ProcessName"].Value = sqlEvent.ProcessName;
                        entryCommand.Parameters["@ThreadID"].Value = sqlEvent.ThreadID;
                        entryCommand.Parameters["@ErrorCondition"].Value = sqlEvent.ErrorCondition;
                        entryCommand.Parameters["@TransactionID"].Value = sqlEvent.TransactionID == null ? string.Empty : sqlEvent.TransactionID;
                        // An event whose CodeBlocks is null or empty is stored with TopLevel = 1.
                        entryCommand.Parameters["@TopLevel"].Value = sqlEvent.CodeBlocks == null || sqlEvent.CodeBlocks.Length == 0;
                        entryCommand.Parameters["@DatabaseName"].Value = sqlEvent.DatabaseName;

                        // A positive result is the new RowID; a negative one is the negated RowID
                        // of an event that was already stored.
                        int rowID = Convert.ToInt32(entryCommand.ExecuteScalar());

                        if (rowID > 0)
                        {
                            insertedCount++;
                        }
                        else
                        {
                            // Stores the positive RowID, so -42 becomes 42, for cache invalidation
                            // after the commit.
                            updatedRows.Add(-rowID);
                        }

                        // The hash is remembered until a batch rolls back, so each stack trace is
                        // written once, whichever batch first contains it.
                        if (!stackTraces.Contains(hash))
                        {
                            stackTraceEntryCommand.Parameters["@StackTraceHash"].Value = hash;
                            stackTraceEntryCommand.Parameters["@StackTrace"].Value = sqlEvent.StackTrace;
                            stackTraceEntryCommand.ExecuteNonQuery();
                            stackTraces[hash] = hash;
                        }

                        if (rowID > 0 && sqlEvent.CodeBlocks != null && sqlEvent.CodeBlocks.Length > 0)
                        {
                            codeBlocksByEntry[sqlEvent.OperationID] = sqlEvent.CodeBlocks;
                        }
                    }

                    foreach (DictionaryEntry entry in codeBlocksByEntry)
                    {
                        Guid sqlEntryID = (Guid)entry.Key;
                        Guid[] codeBlocks = (Guid[])entry.Value;

                        insertRefCommand.Parameters["@SqlEntryID"].Value = sqlEntryID;

                        for (int depth = 0; depth < codeBlocks.Length; depth++)
                        {
                            insertRefCommand.Parameters["@CodeEntryID"].Value = codeBlocks[depth];
                            insertRefCommand.Parameters["@Depth"].Value = depth;
                            insertRefCommand.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                    transaction = null;

                    if (insertedCount > 0)
                    {
                        SetCount(previousCount + insertedCount);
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

            // An index is RowID minus one, so RowID 42 invalidates cached index 41.
            foreach (int updatedRow in updatedRows)
            {
                Cache.Invalidate(updatedRow - 1);
            }

            // Counts every item passed in, including the ones skipped above.
            rateTracker.Notify(data.Count);
        }

        /// <summary>
        /// In one transaction, sets the row-ID counter to the highest stored RowID, or 0 for an
        /// empty table, and adopts that value as Count. The next insert then continues after the
        /// last row even if the counter did not match. Cached ranges are cleared because Count may
        /// have changed.
        /// </summary>
        internal void UpdateCount()
        {
            lock (writeConnection)
            {
                SqlTransaction transaction = null;

                try
                {
                    transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
                    long count;

                    using (SqlCommand command = writeConnection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        // With rows 1 to 250 present, both the counter and the returned value
                        // become 250. On an empty table max is NULL, so both become 0.
                        command.CommandText = "declare @count int; set @count=(select max(RowID) from dbo.Prf_SqlTrace); UPDATE dbo.Prf_Configuration SET CurrRowID=case when @count is null then 0 else @count end WHERE Category='SQL'; select case when @count is null then 0 else @count end";
                        count = Convert.ToInt64(command.ExecuteScalar());
                    }

                    transaction.Commit();
                    transaction = null;

                    SetCount(count);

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
        /// Expects the column layout of SelectSqlTrace and SelectCodeRefs, ordinals 0 to 11 from
        /// EntryID through DatabaseName. StartTime is rebuilt from StartTimeTicks rather than from
        /// the datetime column, which SQL Server stores at coarser precision. CodeBlocks starts as
        /// an empty array until AttachRefs fills it.
        /// </summary>
        internal SqlProfilerData ReadData(SqlDataReader reader)
        {
            Guid entryID = reader.GetGuid(0);
            string commandText = reader.GetString(1);
            string rawCommandText = reader.GetString(2);
            int commandTimeout = reader.GetInt32(3);
            string stackTrace = reader.GetString(4);
            DateTime startTime = new DateTime(reader.GetInt64(5));
            double duration = reader.GetDouble(6);
            string processName = reader.GetString(7);
            int threadID = reader.GetInt32(8);
            string errorCondition = reader.GetString(9);
            string transactionID = reader.GetString(10);
            string databaseName = reader.GetString(11);

            SqlProfilerData data = new CombinedSqlProfilingEvent(entryID, commandText, rawCommandText, commandTimeout, stackTrace, startTime, processName, threadID, new Guid[0], duration, errorCondition, transactionID, databaseName);
            return data;
        }

        /// <summary>
        /// Looks up an event's RowID and converts it to a zero-based index. An unknown ID leaves
        /// rowID at 0, so the result is -1.
        /// </summary>
        public override int OperationIDToIndex(Guid operationID)
        {
            int rowID = 0;

            lock (readConnection)
            {
                SqlTransaction transaction = null;

                try
                {
                    // ReadUncommitted lets the lookup see rows from an insert batch that has not
                    // committed yet. The transaction only scopes the shared command and is
                    // committed right after the read.
                    transaction = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    findCommand.Transaction = transaction;
                    findCommand.Parameters["@EntryID"].Value = operationID;

                    using (SqlDataReader reader = findCommand.ExecuteReader(CommandBehavior.SingleRow))
                    {
                        if (reader.Read())
                        {
                            rowID = reader.GetInt32(0);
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

            return rowID - 1;
        }

        /// <summary>
        /// Makes up to three attempts. Reconnect failures are only traced, so if no attempt finds
        /// the read connection open, the method returns null. A query failure is retried and is
        /// rethrown on the third attempt.
        /// </summary>
        protected override SqlProfilerData[] RetrieveRangeNoCache(int index, int length)
        {
            for (int attempt = 0; attempt < 3; attempt++)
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

                        if (attempt >= 2)
                        {
                            throw;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the zero-based index to RowIDs: index 0 with length 100 selects RowIDs 1 to 100. A
        /// window reaching past the last row returns fewer events, or none.
        /// </summary>
        private SqlProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
        {
            ArrayList results = new ArrayList();

            lock (readConnection)
            {
                SqlTransaction transaction = null;

                try
                {
                    transaction = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    selectCommand.Transaction = transaction;
                    selectCommand.Parameters["@Index"].Value = index + 1;
                    selectCommand.Parameters["@Length"].Value = length;

                    using (SqlDataReader reader = selectCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SqlProfilerData data = ReadData(reader);
                            results.Add(data);
                        }
                    }

                    // References are attached inside the same transaction and read lock, because
                    // those queries use the same connection.
                    AttachRefs(results, transaction);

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

            return (SqlProfilerData[])results.ToArray(typeof(SqlProfilerData));
        }

        /// <summary>
        /// Replaces each event in the list with a copy that carries its code-block references.
        /// Lists of fewer than 10 events use one query per event. Larger lists are queried in
        /// chunks of 500 IDs; for example, 1200 events give chunks starting at 0, 500 and 1000 that
        /// hold 500, 500 and 200 IDs.
        /// </summary>
        private void AttachRefs(IList data, SqlTransaction transaction)
        {
            if (data.Count < 10)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    data[i] = AttachRefs((CombinedSqlProfilingEvent)data[i], transaction);
                }

                return;
            }

            Guid[] eventIDs = new Guid[data.Count];

            for (int i = 0; i < data.Count; i++)
            {
                eventIDs[i] = ((CombinedSqlProfilingEvent)data[i]).OperationID;
            }

            for (int batchStart = 0; batchStart < data.Count; batchStart += 500)
            {
                string compactIDs = CompactEventIDs(eventIDs, batchStart, 500);
                Hashtable refsByEntry = new Hashtable();

                using (SqlCommand command = readConnection.CreateCommand())
                {
                    command.CommandText = string.Format(SelectRefsBatched, compactIDs);
                    command.Transaction = transaction;

                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Guid sqlEntryID = reader.GetGuid(0);
                            Guid codeEntryID = reader.GetGuid(1);
                            ArrayList refs = (ArrayList)refsByEntry[sqlEntryID];

                            if (refs == null)
                            {
                                refs = new ArrayList();
                                refsByEntry[sqlEntryID] = refs;
                            }

                            refs.Add(codeEntryID);
                        }
                    }
                }

                // Events without references keep the empty CodeBlocks array from ReadData.
                for (int i = batchStart; i < data.Count && i < batchStart + 500; i++)
                {
                    CombinedSqlProfilingEvent sqlEvent = (CombinedSqlProfilingEvent)data[i];
                    ArrayList refs = (ArrayList)refsByEntry[sqlEvent.OperationID];

                    if (refs != null)
                    {
                        data[i] = new CombinedSqlProfilingEvent(sqlEvent.OperationID, sqlEvent.CommandText, sqlEvent.RawCommandText, sqlEvent.CommandTimeout, sqlEvent.StackTrace, sqlEvent.StartTime, sqlEvent.ProcessName, sqlEvent.ThreadID, (Guid[])refs.ToArray(typeof(Guid)), sqlEvent.Duration, sqlEvent.ErrorCondition, sqlEvent.TransactionID, sqlEvent.DatabaseName);
                    }
                }
            }
        }

        /// <summary>
        /// Joins up to length GUIDs, starting at index, as quoted literals separated by commas for
        /// the IN clause. It stops at the end of the list, so index 1000 and length 500 over 1200
        /// IDs yield 200 literals, and a start past the end yields an empty string.
        /// </summary>
        private static string CompactEventIDs(IList eventIDs, int index, int length)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = index; i < index + length; i++)
            {
                if (i < 0 || i >= eventIDs.Count)
                {
                    break;
                }

                Guid eventID = (Guid)eventIDs[i];

                if (builder.Length > 0)
                {
                    builder.Append(",");
                }

                builder.Append('\'');
                builder.Append(eventID.ToString());
                builder.Append('\'');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Uses the shared refsCommand, so the caller must hold the read lock. Returns the same
        /// instance when the event has no references and a copy with them otherwise.
        /// </summary>
        private CombinedSqlProfilingEvent AttachRefs(CombinedSqlProfilingEvent data, SqlTransaction transaction)
        {
            ArrayList refs = new ArrayList();

            refsCommand.Transaction = transaction;
            refsCommand.Parameters["@SqlEntryID"].Value = data.OperationID;

            using (SqlDataReader reader = refsCommand.ExecuteReader())
            {
                while (reader.Read())
                {
                    refs.Add(reader.GetGuid(0));
                }
            }

            if (refs.Count > 0)
            {
                return new CombinedSqlProfilingEvent(data.OperationID, data.CommandText, data.RawCommandText, data.CommandTimeout, data.StackTrace, data.StartTime, data.ProcessName, data.ThreadID, (Guid[])refs.ToArray(typeof(Guid)), data.Duration, data.ErrorCondition, data.TransactionID, data.DatabaseName);
            }

            return data;
        }

        public override int CountChildren(Guid codeEntryID)
        {
            return CountChildren(codeEntryID, -1);
        }

        /// <summary>
        /// Counts reference rows that point at this code block, which is the number of stored
        /// events listing it in CodeBlocks. A limit of -1 counts all of them; a limit of 1 counts
        /// only those where it sits at position 0 or 1. The SQL text and its parameters are built
        /// per call to match the limit.
        /// </summary>
        public override int CountChildren(Guid codeEntryID, int depthLimit)
        {
            int count = 0;

            lock (readConnection)
            {
                SqlTransaction transaction = null;

                try
                {
                    transaction = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);

                    using (SqlCommand command = readConnection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = "SELECT COUNT(*) FROM Prf_SqlCodeRefs WHERE CodeEntryID=@CodeEntryID" + (depthLimit != -1 ? " AND Depth<=@Depth" : string.Empty);
                        command.Parameters.AddWithValue("@CodeEntryID", codeEntryID);

                        if (depthLimit != -1)
                        {
                            command.Parameters.AddWithValue("@Depth", depthLimit);
                        }

                        count = Convert.ToInt32(command.ExecuteScalar());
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

            return count;
        }

        /// <summary>
        /// Returns the events that reference this code block within the depth limit, in RowID
        /// order, each with its full reference list. No match returns null rather than an empty
        /// array. References are loaded with one query per event here, not in batches.
        /// </summary>
        public override SqlProfilerData[] RetrieveChildren(Guid codeEntryID, int depthLimit)
        {
            ArrayList results = new ArrayList();

            lock (readConnection)
            {
                SqlTransaction transaction = null;

                try
                {
                    transaction = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
                    codeRefsCommand.Transaction = transaction;
                    codeRefsCommand.Parameters["@CodeEntryID"].Value = codeEntryID;
                    codeRefsCommand.Parameters["@Depth"].Value = depthLimit;

                    using (SqlDataReader reader = codeRefsCommand.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            SqlProfilerData data = ReadData(reader);
                            results.Add(data);
                        }
                    }

                    if (results.Count == 0)
                    {
                        transaction.Commit();
                        transaction = null;
                        return null;
                    }

                    for (int i = 0; i < results.Count; i++)
                    {
                        CombinedSqlProfilingEvent sqlEvent = (CombinedSqlProfilingEvent)results[i];
                        results[i] = AttachRefs(sqlEvent, transaction);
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

            return (SqlProfilerData[])results.ToArray(typeof(SqlProfilerData));
        }

        public override SqlProfilerData[] RetrieveChildren(Guid codeEntryID)
        {
            return RetrieveChildren(codeEntryID, -1);
        }

        /// <summary>
        /// Base disposal runs first, and the connections are disposed even if it throws.
        /// Connections already in the Closed state are skipped, and any exception while disposing
        /// them is swallowed.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
            }
            finally
            {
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
