/*
 * Persists code-profiling events in an embedded Firebird database file and reads them back by
 * position, by event ID, by parent or by children. Two connections are kept: the write connection
 * runs batched inserts, clearing and the row counter procedure, while the read connection serves
 * queries. Each connection object is also the lock for its reusable commands. Each new start event
 * gets a sequential RowID from a counter row in Prf_Configuration, and a zero-based cache index i
 * maps to RowID i + 1. Later parameter-update and stop events overwrite that row's Parameters and
 * add duration rows, after which the matching cache entries are invalidated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;

using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;

using FirebirdSql.Data.FirebirdClient;

#pragma warning disable 1591
#pragma warning disable 618

namespace Brareza.Profiling.CodeProfiling
{
	/// <summary>
	/// Stack trace text is stored once per hash in its own table and joined back on every read.
	/// Durations live in Prf_CodeDurationTrace, keyed by entry and sub-operation, where the empty
	/// sub-operation holds the event's own Duration.
	/// </summary>
	public class FbDataStoreCode : CodeProfilerDataStore
	{
		/// <summary>
		/// Run by InitializeDatabase, which splits this text on ';' and executes each piece alone,
		/// so no statement here may contain a semicolon inside a literal. RowID has no generator;
		/// it comes from the CurrRowID counter seeded to 0 by the final INSERT, so the first event
		/// gets RowID 1. EntryID and ParentEntryID are char(38), the length of a Guid written with
		/// ToString("B"), braces included.
		/// </summary>
		private const string SqlSchema = @"
			CREATE TABLE Prf_CodeTrace (
				RowID int NOT NULL PRIMARY KEY, 
				EntryID char(38) NOT NULL unique,
				MethodName blob sub_type 1 NOT NULL ,
				StartTime timestamp NOT NULL ,
				StackTraceHash char (40) NOT NULL ,
				Category varchar (256) NOT NULL ,
				SubCategory varchar (256) NOT NULL ,
				AppDomainName varchar (256) NOT NULL ,
				ThreadID int NOT NULL ,
				UserName varchar (128) NOT NULL ,
				ProcessName varchar (128) NOT NULL ,
				Parameters blob sub_type 1 NOT NULL ,
				CallDepth int NOT NULL ,
				ParentEntryID char(38) NOT NULL,
                StartTimeTicks bigint NOT NULL
			);

			CREATE INDEX Prf_IParentEntryID ON Prf_CodeTrace ( ParentEntryID );

			CREATE TABLE Prf_CodeDurationTrace (
				EntryID char(38) NOT NULL ,
				SubOperation varchar (128) NOT NULL ,
				Duration float NOT NULL ,
				SubOperationCount int NOT NULL ,
				PRIMARY KEY ( EntryID, SubOperation )
			);

			CREATE INDEX Prf_IEntryID ON Prf_CodeDurationTrace ( EntryID );

			CREATE TABLE Prf_CodeStackTraces (
				Hash char (40) NOT NULL PRIMARY KEY,
				StackTrace blob sub_type 1 NOT NULL 
			);

			CREATE TABLE Prf_Configuration (
				Category varchar (32) NOT NULL PRIMARY KEY,
				CurrRowID int NOT NULL 
			);
			INSERT INTO Prf_Configuration (Category, CurrRowID) VALUES ('Code', 0);
			";

		/// <summary>
		/// The {0} slot takes a comma-separated list of RowIDs. The inner join drops any trace row
		/// whose hash has no stack-trace row. The column order here, shared by the next three
		/// queries, is the ordinal order every reader in this class relies on.
		/// </summary>
		private const string SelectCodeTrace = @"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID FROM Prf_CodeTrace a JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash WHERE a.RowID IN ({0}) ORDER BY a.RowID";
		private const string SelectCodeTraceByEntryID = @"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID FROM Prf_CodeTrace a JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash WHERE a.EntryID=@EntryID";
		/// <summary>
		/// Children are rows whose ParentEntryID equals the given ID, returned in insertion (RowID)
		/// order.
		/// </summary>
		private const string SelectChildrenCodeTrace = @"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID FROM Prf_CodeTrace a JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash WHERE a.ParentEntryID=@EntryID ORDER BY a.RowID";
		/// <summary>
		/// The subquery fetches the given entry's ParentEntryID and the outer query loads the row
		/// with that ID; nothing comes back when the entry is missing or its parent row was never
		/// stored.
		/// </summary>
		private const string SelectParentCodeTrace = @"SELECT a.EntryID, a.MethodName, a.StartTimeTicks, b.StackTrace, a.Category, a.SubCategory, a.AppDomainName, a.ThreadID, a.UserName, a.ProcessName, a.Parameters, a.CallDepth, a.ParentEntryID FROM Prf_CodeTrace a JOIN Prf_CodeStackTraces b ON a.StackTraceHash = b.Hash WHERE a.EntryID IN (SELECT ParentEntryID FROM Prf_CodeTrace c WHERE c.EntryID=@EntryID)";
		/// <summary>
		/// SELECT * relies on the table's column order EntryID, SubOperation, Duration,
		/// SubOperationCount; {0} takes quoted Guid strings as built by CompactEventIDs or
		/// AttachDurations.
		/// </summary>
		private const string SelectDurationTrace = @"SELECT * FROM Prf_CodeDurationTrace WHERE EntryID IN ({0})";
		/// <summary>
		/// Shared by findCommand on the read connection and locateCommand on the write connection,
		/// where it can see rows written earlier in the open write transaction.
		/// </summary>
		private const string FindCodeTrace = @"SELECT RowID, Parameters FROM Prf_CodeTrace WHERE EntryID=@EntryID";

		private static readonly DateTime SchemaLastModified = new DateTime( 2006, 10, 11, 12, 10, 00, 000 );
		/// <summary>
		/// Each procedure is executed as one command because its body contains semicolons.
		/// Prf_spNextCodeRowID increments and returns the counter. Prf_spInsertCodeTrace uses that
		/// counter only when the EntryID is new and returns 0 for a duplicate.
		/// Prf_spUpdateCodeTrace returns the RowID of the updated entry, or -1 when it does not
		/// exist. Prf_spUpdateCount resets the counter to the highest RowID, or 0 on an empty
		/// table. The duration and stack-trace inserts silently skip keys already present, and the
		/// duration insert also skips entries that have no trace row.
		/// </summary>
		private static readonly string[] SqlSchemaProcsAndFunctions = new string[] 
		{
		@"CREATE PROCEDURE Prf_spNextCodeRowID
            RETURNS (nextRowID int)
			AS
			BEGIN

			SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'Code' INTO :nextRowID;

			nextRowID = nextRowID + 1;

			UPDATE Prf_Configuration SET CurrRowID = :nextRowID WHERE Category = 'Code';
            suspend;
			END;",
		@"CREATE PROCEDURE Prf_spUpdateCodeTrace (
				EntryID char(38),
				Parameters blob sub_type 1
            )
            RETURNS (newRowID int)
			AS
            declare variable countVal int;
			BEGIN
                UPDATE Prf_CodeTrace SET Parameters=:Parameters WHERE EntryID=:EntryID; 
                SELECT RowID FROM Prf_CodeTrace WHERE EntryID=:EntryID into :newRowID;
                if (newRowID is null) then
                    newRowID = -1;
                suspend;
			END;",
		@"CREATE PROCEDURE Prf_spUpdateCount
            RETURNS (countVal int)
            AS
            BEGIN
                select max(RowID) from Prf_CodeTrace INTO :countVal;
                UPDATE Prf_Configuration SET CurrRowID=case when :countVal is null then 0 else :countVal end WHERE Category='Code';
                if (countVal is null) then
                    countVal = 0;
                suspend;
            END;",
		@"CREATE PROCEDURE Prf_spInsertCodeTrace (
				EntryID char(38),
				MethodName blob sub_type 1,
				StartTime timestamp,
				StackTraceHash char (40),
				Category varchar (256),
				SubCategory varchar (256),
				AppDomainName varchar (256),
				ThreadID int,
				UserName varchar (128),
				ProcessName varchar (128),
				Parameters blob sub_type 1,
				CallDepth int,
				ParentEntryID char(38),
                StartTimeTicks bigint
            )
            RETURNS (newRowID int)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_CodeTrace WHERE EntryID=:EntryID into :countVal;
			IF (countVal=0) THEN
            BEGIN 
                SELECT * FROM Prf_spNextCodeRowID INTO :newRowID; 
                INSERT INTO Prf_CodeTrace (RowID, EntryID, MethodName, StartTime, StackTraceHash, Category, SubCategory, AppDomainName, ThreadID, UserName, ProcessName, Parameters, CallDepth, ParentEntryID, StartTimeTicks) VALUES (:newRowID, :EntryID, :MethodName, :StartTime, :StackTraceHash, :Category, :SubCategory, :AppDomainName, :ThreadID, :UserName, :ProcessName, :Parameters, :CallDepth, :ParentEntryID, :StartTimeTicks); 
            END 
            ELSE 
            BEGIN 
                newRowID = 0;
            END
            suspend;
			END;",
		@"CREATE PROCEDURE Prf_spInsertDurationTrace (
            EntryID char(38), 
            SubOperation varchar(128), 
            Duration float,
            SubOperationCount int)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_CodeDurationTrace WHERE EntryID=:EntryID and SubOperation=:SubOperation into :countVal;
            IF (countVal=0) THEN
            BEGIN
                SELECT count(*) FROM Prf_CodeTrace WHERE EntryID=:EntryID into :countVal;
                if (countVal<>0) then
                    INSERT INTO Prf_CodeDurationTrace (EntryID, SubOperation, Duration,SubOperationCount) VALUES (:EntryID, :SubOperation, :Duration, :SubOperationCount);
            END
			END;",
		@"CREATE PROCEDURE Prf_spInsertCodeStackTrace (
            StackTraceHash char(40), 
            StackTrace blob sub_type 1)
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_CodeStackTraces WHERE Hash=:StackTraceHash into :countVal;
            IF (countVal=0) THEN
                INSERT INTO Prf_CodeStackTraces (Hash, StackTrace) VALUES (:StackTraceHash, :StackTrace);
			END;",
		@"CREATE PROCEDURE Prf_spClearCodeTrace 
			AS
			BEGIN
            delete from Prf_CodeTrace;
            delete from Prf_CodeDurationTrace;
            delete from Prf_CodeStackTraces;
            UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'Code';
			END;",
		@"CREATE PROCEDURE Prf_spFIInsertCodeTrace (
                RowID int,
				EntryID char(38),
				MethodName blob sub_type 1,
				StartTime timestamp,
				StackTraceHash char (40),
				Category varchar (256),
				SubCategory varchar (256),
				AppDomainName varchar (256),
				ThreadID int,
				UserName varchar (128),
				ProcessName varchar (128),
				Parameters blob sub_type 1,
				CallDepth int,
				ParentEntryID char(38),
                StartTimeTicks bigint
            )
			AS
            declare variable countVal int;
			BEGIN

            SELECT count(*) FROM Prf_CodeTrace WHERE EntryID=:EntryID into :countVal;
			IF (countVal=0) THEN
            BEGIN 
                INSERT INTO Prf_CodeTrace (RowID, EntryID, MethodName, StartTime, StackTraceHash, Category, SubCategory, AppDomainName, ThreadID, UserName, ProcessName, Parameters, CallDepth, ParentEntryID, StartTimeTicks) VALUES (:RowID, :EntryID, :MethodName, :StartTime, :StackTraceHash, :Category, :SubCategory, :AppDomainName, :ThreadID, :UserName, :ProcessName, :Parameters, :CallDepth, :ParentEntryID, :StartTimeTicks); 
            END 
			END;"
		};

		/// <summary>
		/// Each is opened by its own CreateConnection call in Connect; every use of either
		/// connection or its commands happens inside a lock on that connection object.
		/// </summary>
		private FbConnection readConnection;
		private FbConnection writeConnection;

		/// <summary>
		/// Reused for every row: parameter values are overwritten in place, so two threads sharing
		/// a command without the connection lock would mix values. The entry, stack-trace,
		/// duration, clear, update and locate commands belong to the write connection; find,
		/// children and parent belong to the read connection.
		/// </summary>
		private FbCommand entryCommand;
		private FbCommand stackTraceEntryCommand;
		private FbCommand durationCommand;
		private FbCommand clearCommand;
		private FbCommand locateCommand;
		private FbCommand findCommand;
		private FbCommand updateCommand;
		private FbCommand childrenCommand;
		private FbCommand parentCommand;
		/// <summary>
		/// Told the number of items handed to each InsertInternal call that commits.
		/// </summary>
		private RateTracker rateTracker;

		/// <summary>
		/// Holds hashes already written to Prf_CodeStackTraces by this instance, so the insert
		/// procedure is not called again for a repeated stack trace; keys and values are the same
		/// string.
		/// </summary>
		private Hashtable stackTraces = new Hashtable();// [string, string]

		/// <summary>
		/// Order matters: Connect runs UpdateCount, which only clears the cache when Cache is set,
		/// and Cache is still null at that point. If Connect throws, construction fails with
		/// "Database unavailable." or the underlying exception.
		/// </summary>
		public FbDataStoreCode()
		{
			this.rateTracker = new RateTracker( typeof( FbDataStoreCode ) );
			this.rateTracker.Reset();
			Connect();
			this.Cache = new ProfilerDataStoreCache( this );
		}

		/// <summary>
		/// Exposes the connection objects; code in this class locks on them before using them or
		/// their commands.
		/// </summary>
		public FbConnection ReadConnection { get { return this.readConnection; } }
		public FbConnection WriteConnection { get { return this.writeConnection; } }

		/// <summary>
		/// Returns an open connection to the embedded database file. It creates the file and its
		/// schema when the file does not exist or cannot be opened, and otherwise upgrades the
		/// existing schema. Any exception yields null, which Connect turns into "Database
		/// unavailable.". lock(this) keeps two callers from creating or upgrading the file at the
		/// same time. Connect calls this twice; the second call finds the file, so it only opens it
		/// and checks the schema.
		/// </summary>
		internal FbConnection CreateConnection()
		{
			lock( this )
			{
				try
				{
					FbConnectionStringBuilder connectionBuilder = new FbConnectionStringBuilder();
					// The embedded server type runs the engine inside this process against the
					// local file named below, with no separate server to connect to.
					connectionBuilder.ServerType = FbServerType.Embedded;
					// The embedded engine here is Firebird 3's client library; without pooling the process can exit.
					connectionBuilder.ClientLibrary = "libfbclient.so.2";
					connectionBuilder.Pooling = false;
					connectionBuilder.Database = "ProfilerCode.fdb";
                    connectionBuilder.UserID = "foo";
                    connectionBuilder.Password = "bar";

					// Chooses between full schema creation for a new file and the column upgrade
					// check for an existing one.
					bool needsInitialization = false;

					// create database if it does not exist
					FileInfo databaseFile = new FileInfo( "ProfilerCode.fdb" );

					FbConnection connection;
					if (databaseFile.Exists)
					{
                        // A file that exists but fails to open is treated as unusable: it is
                        // deleted and recreated empty, so every event stored in it is lost.
                        try
                        {
                            connection = new FbConnection(connectionBuilder.ToString());
						    connection.Open();
                        }
                        catch
                        {
                            databaseFile.Delete();
                            needsInitialization = true;

                            // create the database
                            FbConnection.CreateDatabase(connectionBuilder.ToString(), overwrite: true);

                            // open the newly created database
                            connection = new FbConnection(connectionBuilder.ToString());
                            connection.Open();
                        }
					}
                    else
                    {
                        // create the database
                        FbConnection.CreateDatabase(connectionBuilder.ToString(), overwrite: true);

                        // open the newly created database
                        connection = new FbConnection(connectionBuilder.ToString());
                        connection.Open();
                        needsInitialization = true;
                    }

					// A new file receives the tables and procedures; an existing one only gets the
					// StartTimeTicks upgrade when that column is missing.
					if( needsInitialization )
					{
						InitializeDatabase( connection );
					}
					else
					{
						EnsureSchemaLatest( connection );
					}
					return connection;
				}
				catch
				{
					// Errors from opening, creating, initializing or upgrading are discarded here;
					// only the null return reaches the caller.
					return null;
				}
			}
		}

        /// <summary>
        /// Adds and backfills the StartTimeTicks column on databases created before it existed;
        /// every read rebuilds start times from this column, not from StartTime. The system-table
        /// query returns a row only when PRF_CODETRACE already has STARTTIMETICKS with the field
        /// type tested here, and then nothing is done. Names are upper case because Firebird stores
        /// unquoted identifiers that way.
        /// </summary>
        private void EnsureSchemaLatest(FbConnection connection)
        {
            using (FbCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT 1 FROM RDB$RELATION_FIELDS r INNER JOIN RDB$FIELDS f ON r.RDB$FIELD_SOURCE = f.RDB$FIELD_NAME WHERE r.RDB$RELATION_NAME='PRF_CODETRACE' AND r.RDB$FIELD_NAME = 'STARTTIMETICKS' AND f.RDB$FIELD_TYPE=16";
                if (command.ExecuteScalar() != null)
                    return;

                // DEFAULT 0 lets the NOT NULL column be added to a table that already has rows;
                // the loop below then replaces the zeros.
                command.CommandText = "ALTER TABLE Prf_CodeTrace ADD StartTimeTicks bigint DEFAULT 0 NOT NULL ";
                command.ExecuteNonQuery();

                // Walks the table in RowID order, 10000 rows per query, resuming after the last
                // RowID seen; lastRowID starts at -1 so the first page begins at the lowest RowID.
                // With RowIDs 1 to 25000 the pages cover 1-10000, 10001-20000 and 20001-25000, and
                // a fourth, empty page ends the loop.
                bool moreData = true;
				int lastRowID = -1;
				while (moreData)
				{
					moreData = false;
					command.CommandText = String.Format("SELECT FIRST 10000 RowID, StartTime FROM Prf_CodeTrace WHERE RowID > {0} ORDER BY RowID ASC", lastRowID);
					List<int> rowIDs = new List<int>();
					List<DateTime> startTimes = new List<DateTime>();
					// The page is copied into lists and the reader is closed before updating,
					// because the same command object is reused for the UPDATE statements.
					using (FbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							rowIDs.Add(reader.GetInt32(0));
							startTimes.Add(reader.GetDateTime(1));
							moreData = true;
						}
					}
					if (moreData)
					{
						for (int i = 0; i < rowIDs.Count; i++)
						{
							// DateTime.Ticks is the same value InsertInternal stores for new rows,
							// so upgraded rows and new rows read back the same way through new
							// DateTime(ticks).
							command.CommandText = String.Format("UPDATE Prf_CodeTrace SET StartTimeTicks={0} WHERE RowID={1}",
								startTimes[i].Ticks.ToString(),
								rowIDs[i].ToString());
							command.ExecuteNonQuery();
						}
						lastRowID = rowIDs[rowIDs.Count - 1];
					}
				}
            }
        }

		/// <summary>
		/// Tears down any existing commands and connections, then opens a fresh read connection and
		/// a fresh write connection, rebuilds both command sets and recomputes the row counter.
		/// Called by the constructor and by the retry loops in Insert and RetrieveRangeNoCache when
		/// a connection is found closed. Throws when either connection cannot be created; the write
		/// connection is only created after the read connection succeeds.
		/// </summary>
		private void Connect()
		{
			// Both fields are null on the first call from the constructor, so teardown only runs
			// on reconnects.
			if (readConnection != null)
			{
				lock( readConnection )
				{
					DestroyReadCommands();
					readConnection.Dispose();
				}
			}

			if (writeConnection != null)
			{
				lock( writeConnection )
				{
					DestroyWriteCommands();
					writeConnection.Dispose();
				}
			}

			FbConnection temporaryReadConnection = CreateConnection();
			if( temporaryReadConnection == null )
			{
				throw new Exception( "Database unavailable." );
			}

			lock( temporaryReadConnection )
			{
				this.readConnection = temporaryReadConnection;
				// CreateConnection hands back an open connection; this check only reopens one that
				// is not open.
				if (this.readConnection.State != ConnectionState.Open)
				{
					this.readConnection.Open();
				}

				// open the new connection to the database
				FbConnection temporaryWriteConnection = CreateConnection();
				if( temporaryWriteConnection == null )
				{
					throw new Exception( "Database unavailable." );
				}

				lock( temporaryWriteConnection )
				{
					this.writeConnection = temporaryWriteConnection;
					if( this.writeConnection.State != ConnectionState.Open )
					{
						this.writeConnection.Open();
					}

					// initialize the commands used to interact with the database
					CreateReadCommands();
					CreateWriteCommands();
					// Resets the counter to the highest stored RowID. With rows 1 to 7 present,
					// the counter and Count become 7 and the next new event gets RowID 8.
					UpdateCount();
				}
			}

			// Reads the committed counter through the read connection and sets Count from it once
			// more.
			lock( this.readConnection )
			{
				using( FbCommand tempCommand = this.readConnection.CreateCommand() )
				{
					tempCommand.CommandText = "SELECT CurrRowID FROM Prf_Configuration WHERE Category='Code'";
					SetCount( Convert.ToInt64( tempCommand.ExecuteScalar() ) );
				}
			}
		}

		/// <summary>
		/// Creates the tables, indexes and counter row first, then the procedures, which refer to
		/// those tables. Pieces that are empty after trimming, such as the text after the final
		/// ';', are skipped. A failure partway throws out to CreateConnection, which returns null.
		/// </summary>
		private void InitializeDatabase( FbConnection connection )
		{
			foreach( string schemaText in SqlSchema.Split( ';' ) )
			{
				string trimmedSchemaText = schemaText.Trim();
				if( !string.IsNullOrEmpty( trimmedSchemaText ) )
				{
					using( FbCommand cmd = connection.CreateCommand() )
					{
						cmd.CommandText = trimmedSchemaText;
						cmd.ExecuteNonQuery();
					} // using
				}
			}

			// create the stored procedures/functions - we don't break these up with semicolons becuase it breaks
			foreach( string procOrFunction in SqlSchemaProcsAndFunctions )
			{
				using( FbCommand cmd = connection.CreateCommand() )
				{
					cmd.CommandText = procOrFunction;
					cmd.ExecuteNonQuery();
				} // using
			}
		}

		/// <summary>
		/// Empties all three data tables and resets the counter inside one write transaction, then
		/// resets Count, the stack-trace hash cache and the data cache. Locks are taken cache
		/// first, then read connection, then write connection, so no query or insert runs during
		/// the clear. If the procedure or the commit fails, the finally block rolls back and the
		/// exception propagates before any in-memory state is reset.
		/// </summary>
		public sealed override void Clear()
		{
			lock( this.Cache.SyncRoot )
			{
				lock( this.readConnection )
				{
					lock( this.writeConnection )
					{
						FbTransaction transaction = null;
						try
						{
							transaction = this.writeConnection.BeginTransaction( System.Data.IsolationLevel.ReadCommitted );
							this.clearCommand.Transaction = transaction;
							this.clearCommand.ExecuteNonQuery();
							transaction.Commit();
							transaction = null;

							// Set count - this is particular to the clear
							SetCount( 0 );
							// Without this, later inserts would skip writing stack traces that the
							// clear removed, and the inner join in every select would then drop
							// their trace rows.
							stackTraces.Clear();
							Cache.ClearCache();
						}
						finally
						{
							if( transaction != null )
							{
								transaction.Rollback();
							}
						} // finally
						// Recomputes the counter from the now empty table, giving 0, and clears
						// the cache again; this is only reached when the clear committed.
						UpdateCount();
					}
				}
			}
		}

		/// <summary>
		/// Each retry replays the whole batch: InsertInternal rolls back everything on failure, and
		/// start events already stored are skipped by the insert procedure. When reconnecting fails
		/// on an early attempt, the connection stays closed and that attempt runs no insert.
		/// </summary>
		public sealed override void Insert( ICollection data )
		{
			// Up to three attempts are made. The connection is rebuilt when it is closed. The
			// exception is rethrown only on the third failure, also when reconnecting fails.
			for( int retryCounter = 0; retryCounter < 3; retryCounter++ )
			{
				if( this.writeConnection.State == ConnectionState.Closed )
				{
					try
					{
						Connect();
					}
					catch( Exception e )
					{
						Trace.WriteLine( e.ToString() );
						if( retryCounter >= 2 )
						{
							throw;
						}
					}
				}

				if( this.writeConnection.State != ConnectionState.Closed )
				{
					try
					{
						InsertInternal( data );
					}
					catch( Exception e )
					{
						Trace.WriteLine( e.ToString() );
						if( retryCounter >= 2 )
						{
							throw;
						}

						continue;
					}

					break;
				}
			}
		}

		// must lock writeConnection prior to creation
		private void CreateWriteCommands()
		{
			// initialize entry commands
			this.entryCommand = this.writeConnection.CreateCommand();
			this.entryCommand.CommandText = @"Prf_spInsertCodeTrace";
			this.entryCommand.CommandType = CommandType.StoredProcedure;
			this.entryCommand.Parameters.AddWithValue( "@EntryID", null );
			this.entryCommand.Parameters.AddWithValue( "@MethodName", null );
			this.entryCommand.Parameters.AddWithValue( "@StartTime", null );
			this.entryCommand.Parameters.AddWithValue( "@StackTraceHash", null );
			this.entryCommand.Parameters.AddWithValue( "@Category", null );
			this.entryCommand.Parameters.AddWithValue( "@SubCategory", null );
			this.entryCommand.Parameters.AddWithValue( "@AppDomainName", null );
			this.entryCommand.Parameters.AddWithValue( "@ThreadID", null );
			this.entryCommand.Parameters.AddWithValue( "@UserName", null );
			this.entryCommand.Parameters.AddWithValue( "@ProcessName", null );
			this.entryCommand.Parameters.AddWithValue( "@Parameters", null );
			this.entryCommand.Parameters.AddWithValue( "@CallDepth", null );
			this.entryCommand.Parameters.AddWithValue( "@ParentEntryID", null );
			this.entryCommand.Parameters.AddWithValue( "@StartTimeTicks", null);

			this.stackTraceEntryCommand = this.writeConnection.CreateCommand();
			this.stackTraceEntryCommand.CommandText = @"Prf_spInsertCodeStackTrace";
			this.stackTraceEntryCommand.CommandType = CommandType.StoredProcedure;
			this.stackTraceEntryCommand.Parameters.AddWithValue( "@StackTraceHash", null );
			this.stackTraceEntryCommand.Parameters.AddWithValue( "@StackTrace", null );

			// Initialize duration commands
			this.durationCommand = this.writeConnection.CreateCommand();
			this.durationCommand.CommandText = @"Prf_spInsertDurationTrace";
			this.durationCommand.CommandType = CommandType.StoredProcedure;
			this.durationCommand.Parameters.AddWithValue( "@EntryID", null );
			this.durationCommand.Parameters.AddWithValue( "@SubOperation", null );
			this.durationCommand.Parameters.AddWithValue( "@Duration", null );
			this.durationCommand.Parameters.AddWithValue( "@SubOperationCount", null );

			// Create clear command
			this.clearCommand = this.writeConnection.CreateCommand();
			this.clearCommand.CommandText = "Prf_spClearCodeTrace";
			this.clearCommand.CommandType = CommandType.StoredProcedure;

			this.updateCommand = this.writeConnection.CreateCommand();
			this.updateCommand.CommandText = @"Prf_spUpdateCodeTrace";
			this.updateCommand.CommandType = CommandType.StoredProcedure;
			this.updateCommand.Parameters.AddWithValue( "@EntryID", null );
			this.updateCommand.Parameters.AddWithValue( "@Parameters", null );

			// locateCommand runs the plain FindCodeTrace query rather than a procedure, so it
			// keeps the default command type.
			this.locateCommand = this.writeConnection.CreateCommand();
			this.locateCommand.CommandText = FindCodeTrace;
			this.locateCommand.Parameters.AddWithValue( "@EntryID", null );
		}

		// must lock readConnection prior to creation
		private void CreateReadCommands()
		{
			// Only these three read commands are kept. Other reads create a command per call
			// because their SQL text is formatted with the requested IDs.
			this.findCommand = this.readConnection.CreateCommand();
			this.findCommand.CommandText = FindCodeTrace;
			this.findCommand.Parameters.AddWithValue( "@EntryID", null );

			this.childrenCommand = this.readConnection.CreateCommand();
			this.childrenCommand.CommandText = SelectChildrenCodeTrace;
			this.childrenCommand.Parameters.AddWithValue( "@EntryID", null );

			this.parentCommand = this.readConnection.CreateCommand();
			this.parentCommand.CommandText = SelectParentCodeTrace;
			this.parentCommand.Parameters.AddWithValue( "@EntryID", null );
		}

		// must lock writeConnection prior to destruction
		private void DestroyWriteCommands()
		{
			this.entryCommand.Dispose();
			this.stackTraceEntryCommand.Dispose();
			this.durationCommand.Dispose();
			this.clearCommand.Dispose();
			this.updateCommand.Dispose();
			this.locateCommand.Dispose();
		}

		// must lock readConnection prior to destruction
		private void DestroyReadCommands()
		{
			this.findCommand.Dispose();
			this.childrenCommand.Dispose();
			this.parentCommand.Dispose();
		}

		internal RateTracker RateTracker { get { return this.rateTracker; } }

		/// <summary>
		/// Writes one batch in a single write transaction, so nothing from the batch is stored
		/// unless every item succeeds. Items are handled in collection order: a stop or update
		/// event for a start event earlier in the same batch finds its row, and items of any other
		/// type are skipped. Count only grows after the commit, by the number of newly inserted
		/// start events, and cache entries are invalidated after the lock is released. Empty input
		/// returns at once without touching the database or the rate tracker.
		/// </summary>
		protected virtual void InsertInternal( ICollection data )
		{
			if( data.Count == 0 )
			{
				return;
			}

			ArrayList entriesToInvalidate = new ArrayList();

			int startRecords = 0;
			lock( this.writeConnection)
			{
				// Snapshot of Count before the batch; the committed Count becomes this value plus
				// the number of new rows.
				int count = ( int )Count;
				FbTransaction transaction = null;
				try
				{
					transaction = this.writeConnection.BeginTransaction( IsolationLevel.ReadCommitted );
					entryCommand.Transaction = transaction;
					stackTraceEntryCommand.Transaction = transaction;
					durationCommand.Transaction = transaction;
					updateCommand.Transaction = transaction;
					foreach( CodeProfilerData document in data )
					{
						if( document is StartProfilingEvent )
						{
							StartProfilingEvent starteventdata = ( StartProfilingEvent )document;

							// Get hash of stack trace
							string hash = CodeProfilerDataStore.GetHash( starteventdata.StackTrace );

							// Insert into Entry table
							entryCommand.Parameters[ "@EntryID" ].Value = starteventdata.ProfilerId.ToString( "B" );
							entryCommand.Parameters[ "@MethodName" ].Value = starteventdata.MethodName;
							entryCommand.Parameters[ "@StartTime" ].Value = starteventdata.StartDate;
							entryCommand.Parameters[ "@StackTraceHash" ].Value = hash;
							// The Category and SubCategory columns are NOT NULL, so null values
							// are stored as empty strings.
							entryCommand.Parameters[ "@Category" ].Value = ( starteventdata.Category == null ) ? string.Empty : starteventdata.Category;
							entryCommand.Parameters[ "@SubCategory" ].Value = ( starteventdata.Subcategory == null ) ? string.Empty : starteventdata.Subcategory;
							entryCommand.Parameters[ "@AppDomainName" ].Value = starteventdata.AppDomainName;
							entryCommand.Parameters[ "@ThreadID" ].Value = starteventdata.ThreadID;
							entryCommand.Parameters[ "@UserName" ].Value = starteventdata.UserName;
							entryCommand.Parameters[ "@ProcessName" ].Value = starteventdata.ProcessName;
							entryCommand.Parameters[ "@Parameters" ].Value = CodeProfilerDataStore.ConvertToString( null, starteventdata.FunctionParameters );
							entryCommand.Parameters[ "@CallDepth" ].Value = starteventdata.CallDepth;
							entryCommand.Parameters[ "@ParentEntryID" ].Value = starteventdata.ParentProfilerId.ToString( "B");
							// Ticks are stored alongside StartTime because every read rebuilds the
							// start time from this column.
							entryCommand.Parameters[ "@StartTimeTicks" ].Value = starteventdata.StartDate.Ticks;

							// Insert into Stack Trace table
							if( !this.stackTraces.Contains( hash ) )
							{
								// The stack trace is written before the entry row, in the same
								// transaction, so the join on StackTraceHash finds it. The hash is
								// remembered only after the procedure call returns.
								stackTraceEntryCommand.Parameters[ "@StackTraceHash" ].Value = hash;
								stackTraceEntryCommand.Parameters[ "@StackTrace" ].Value = starteventdata.StackTrace;
								stackTraceEntryCommand.ExecuteNonQuery();
								this.stackTraces[ hash ] = hash;
							}

							// The procedure returns the new RowID, or 0 when this EntryID is
							// already stored, so only new rows count toward startRecords.
							int newCount = Convert.ToInt32( entryCommand.ExecuteScalar() );
							if( newCount != 0 )
							{
								startRecords++;
							}
						}
						else if( document is ParameterUpdateEvent )
						{
							ParameterUpdateEvent parameterupdateeventdata = ( ParameterUpdateEvent )document;

							// convert parameters
							string parameters = CodeProfilerDataStore.ConvertToString( string.Empty, parameterupdateeventdata.FunctionParameters );

							// update existing record with new parameters
							int row = UpdateExisting( transaction, parameterupdateeventdata.ProfilerID, parameters );
							// Only rows within the committed Count can be cached. Rows created
							// earlier in this batch have RowIDs above Count until the commit, so
							// they are not invalidated. With Count 100, an update to RowID 50
							// invalidates index 49, while an update to RowID 102 is ignored.
							if (row != -1 && row <= this.Count)
							{
                                entriesToInvalidate.Add(row);
							}
						}
						else if( document is StopProfilingEvent )
						{
							StopProfilingEvent stopeventdata = ( StopProfilingEvent )document;

							// convert parameters
							string parameters = CodeProfilerDataStore.ConvertToString( string.Empty, stopeventdata.FunctionParameters );

							// update existing record with new parameters
							int row = UpdateExisting( transaction, stopeventdata.ProfilerId, parameters );

							// if we really updated a record, we need to notify others that the record is no longer stale and will be retrieved with new data
							if (row != -1 )
							{
								// Update duration information
								durationCommand.Parameters[ "@EntryID" ].Value = stopeventdata.ProfilerId.ToString("B");
								// The total duration is stored under an empty SubOperation with a
								// count of 0. The procedure ignores an EntryID and SubOperation
								// pair that is already stored, so a repeated stop event keeps the
								// first durations.
								durationCommand.Parameters[ "@SubOperation" ].Value = string.Empty;
								durationCommand.Parameters[ "@Duration" ].Value = stopeventdata.Duration;
								durationCommand.Parameters[ "@SubOperationCount" ].Value = 0;
								durationCommand.ExecuteNonQuery();
								// SubOperationDurations is enumerated as DictionaryEntry items
								// with string keys and SubOperationData values; any other type
								// fails the cast and rolls back the whole batch.
								if( stopeventdata.SubOperationDurations != null && stopeventdata.SubOperationDurations.Count > 0 )
								{
									// Update subduration information
									foreach( DictionaryEntry entry in stopeventdata.SubOperationDurations )
									{
										string subOperation = ( string )entry.Key;
										SubOperationData subOperationData = ( SubOperationData )entry.Value;
										durationCommand.Parameters[ "@EntryID" ].Value = stopeventdata.ProfilerId.ToString("B");
										durationCommand.Parameters[ "@SubOperation" ].Value = subOperation;
										durationCommand.Parameters[ "@Duration" ].Value = subOperationData.OperationDuration;
										durationCommand.Parameters[ "@SubOperationCount" ].Value = subOperationData.OperationCount;
										durationCommand.ExecuteNonQuery();
									}
								} // if
								// Same Count rule as for parameter updates: rows inserted in this
								// batch are not yet within Count.
								if (row <= this.Count)
								{
									entriesToInvalidate.Add(row);
								}
							} // if
						} // if
					}

					transaction.Commit();
					transaction = null;

					// With Count 100 and a batch holding three new start events plus one whose
					// EntryID is already stored, RowIDs 101 to 103 are issued, startRecords is 3
					// and Count becomes 103.
					if (startRecords > 0)
					{
						SetCount(count + startRecords);
					}
				}
				finally
				{
					if( transaction != null )
					{
						// Cached hashes may name stack traces that the rollback removes.
						this.stackTraces.Clear();
						transaction.Rollback();
					}
				}
			}

			// RowID r maps to cache index r - 1. This runs only after a successful commit, since
			// an exception leaves the method before reaching here.
			foreach (int entryToInvalidate in entriesToInvalidate)
			{
				this.Cache.Invalidate(entryToInvalidate - 1);
			}

			// Counts every item passed in, including skipped types and duplicate start events.
			this.rateTracker.Notify( data.Count );
		}

		/// <summary>
		/// Recomputes the database counter from MAX(RowID) through Prf_spUpdateCount, commits, sets
		/// Count to the result and drops the whole cache. It is called from Connect and from Clear;
		/// Clear already holds the write connection lock, and Monitor locks are re-entrant.
		/// </summary>
		internal void UpdateCount()
		{
			lock( this.writeConnection )
			{
				FbTransaction transaction = null;
				try
				{
					long count;
					transaction = this.writeConnection.BeginTransaction( System.Data.IsolationLevel.ReadCommitted );
					using( FbCommand cmdUpdateCount = this.writeConnection.CreateCommand() )
					{
						cmdUpdateCount.Transaction = transaction;
						cmdUpdateCount.CommandText = @"Prf_spUpdateCount";
						cmdUpdateCount.CommandType = System.Data.CommandType.StoredProcedure;
						count = Convert.ToInt64( cmdUpdateCount.ExecuteScalar() );
					}
					transaction.Commit();
					transaction = null;

					SetCount( count );
					if (this.Cache != null)
					    this.Cache.ClearCache();
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				}
			}
		}

		// must be locked before calling
		private int UpdateExisting( FbTransaction transaction, Guid entryID, string parameters )
		{
			if( this.updateCommand.Transaction != transaction )
			{
				this.updateCommand.Transaction = transaction;
			}

			this.updateCommand.Parameters[ "@EntryID" ].Value = entryID.ToString( "B" );
			this.updateCommand.Parameters[ "@Parameters" ].Value = parameters;

			int rowID;
			using( FbDataReader reader = this.updateCommand.ExecuteReader( System.Data.CommandBehavior.SingleRow ) )
			{
				if( reader.Read() )
				{
					rowID = reader.GetInt32( 0 );
				}
				else
				{
					rowID = -1;
				}
			}
			return rowID;
		}

		/// <summary>
		/// EntryID columns hold the "B" format written on insert, which the Guid constructor parses
		/// back; any other text makes it throw FormatException.
		/// </summary>
		internal Guid GetGuid( FbDataReader reader, int index )
		{
			string val = reader.GetString( index );
			return new Guid( val );
		}

		/// <summary>
		/// Reads the RowID and Parameters of one entry on the write connection under the given
		/// transaction; leaves -1 and null when the entry is absent.
		/// </summary>
		private void LocateExisting( FbTransaction transaction, Guid entryID, out int rowID, out string parameters )
		{
			if( this.locateCommand.Transaction != transaction )
			{
				this.locateCommand.Transaction = transaction;
			}

			this.locateCommand.Parameters[ "@EntryID" ].Value = entryID.ToString( "B" );
			rowID = -1;
			parameters = null;

			using( FbDataReader reader = this.locateCommand.ExecuteReader( CommandBehavior.SingleRow ) )
			{
				if( reader.Read() )
				{
					rowID = reader.GetInt32( 0 );
					parameters = reader.GetString( 1 );
				}
			}
		}


		/// <summary>
		/// Retrieve range with retry
		/// </summary>
		/// <param name="index"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		protected override CodeProfilerData[] RetrieveRangeNoCache( int index, int length )
		{
			// Unlike Insert, reconnect failures are only logged. If the read connection is still
			// closed after three rounds, the method returns null. A query failure is retried and
			// rethrown on the third attempt.
			for( int retryCounter = 0; retryCounter < 3; retryCounter++ )
			{
				if( this.readConnection.State == ConnectionState.Closed )
				{
					try
					{
						Connect();
					}
					catch( Exception e )
					{
						Trace.WriteLine( e.ToString() );
					}
				}
				if( this.readConnection.State != ConnectionState.Closed )
				{
					try
					{
						return RetrieveRangeNoCacheInternal( index, length );
					}
					catch( Exception e )
					{
						Trace.WriteLine( e.ToString() );
						if( retryCounter >= 2 )
						{
							throw;
						}
						continue;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Internally retrieves range of objects
		/// </summary>
		/// <param name="index"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		private CodeProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
		{
			// Index i maps to RowID i + 1, so index 0 with length 3 queries RowIDs 1,2,3. Trace
			// rows and their durations are read in one transaction on the read connection. Rows
			// that do not exist, or whose stack trace is missing, are absent, so the result can be
			// shorter than length. Durations are fetched in chunks of 500 IDs and attached through
			// lookupTable.
			Hashtable lookupTable = new Hashtable();
			ArrayList data = new ArrayList();
			ArrayList eventIDs = new ArrayList();

			StringBuilder eventIDsBuilder = new StringBuilder();
			for (int i = index; i < (index + length); i++)
			{
				if (i > index)
				{
					eventIDsBuilder.Append(",");
				}
				eventIDsBuilder.Append((i + 1).ToString());
			}

			lock( this.readConnection )
			{
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					using( FbCommand cmd = this.readConnection.CreateCommand() )
					{
						cmd.CommandText = string.Format( SelectCodeTrace, eventIDsBuilder.ToString() );
						cmd.Transaction = transaction;
						using( FbDataReader reader = cmd.ExecuteReader() )
						{
							while( reader.Read() )
							{
								// It is important that the ordering used in the
								// select query MATCHES the ordinal ordering
								// in the code below
								Guid eventID = GetGuid( reader, 0 );
								string methodName = reader.GetString( 1 );
								DateTime startTime = new DateTime( reader.GetInt64(2) );
								string stackTrace = reader.GetString( 3 );
								string category = reader.GetString( 4 );
								string subcategory = reader.GetString( 5 );
								string appDomain = reader.GetString( 6 );
								int threadID = (int)reader.GetInt32( 7 );
								string user = reader.GetString( 8 );
								string process = reader.GetString( 9 );
								string parameters = reader.GetString( 10 );
								int callDepth = ( int )reader.GetInt32( 11 );
								Guid parentEntryID = GetGuid( reader, 12 );

								CombinedCodeProfilingEvent profileEvent = new CombinedCodeProfilingEvent( eventID, methodName, category, subcategory, stackTrace, parameters, appDomain, threadID, process, user, startTime, callDepth, parentEntryID );

								data.Add( profileEvent );

								lookupTable[ eventID ] = profileEvent;
								eventIDs.Add( eventID );
							} // while
						} // using
					} // using

					// Only get durations if we have any rows
					if( eventIDs.Count > 0 )
					{
						// Build a mapping in chunks of 500
						for( int startIndex = 0; startIndex < eventIDs.Count; startIndex += 500 )
						{
							// Keeps each IN list at 500 IDs at most; 1200 events give chunks of
							// 500, 500 and 200 starting at positions 0, 500 and 1000.
							string lookupValue = CompactEventIDs( eventIDs, startIndex, 500 );
							if( lookupValue.Length == 0 )
							{
								break;
							}

							using( FbCommand durationCommand = this.readConnection.CreateCommand() )
							{
								durationCommand.CommandText = string.Format( SelectDurationTrace, lookupValue );
								durationCommand.Transaction = transaction;
								using( FbDataReader reader = durationCommand.ExecuteReader() )
								{
									while( reader.Read() )
									{
										// It is important that the ordering used in the
										// select query MATCHES the ordinal ordering
										// in the code below
										Guid eventID = GetGuid( reader, 0 );
										string subOperation = reader.GetString( 1 );
										double subOperationDuration = reader.GetDouble( 2 );
										int subOperationCount = reader.GetInt32( 3 );

										// Duration rows are matched to events by EntryID; a row
										// whose event is not in this page is ignored.
										CombinedCodeProfilingEvent data2 = ( CombinedCodeProfilingEvent )lookupTable[ eventID ];
										if( data2 != null )
										{
											data2.AddDuration( subOperation, subOperationDuration, subOperationCount );
										}
									} // while
								} // using
							}
						} // for
					} // if
					transaction.Commit();
					transaction = null;

				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				} // finally
			}

			// The array keeps RowID order from the query, typed as the base event class.
			return ( CodeProfilerData[] )data.ToArray( typeof( CodeProfilerData ) );
		}

		/// <summary>
		/// Returns RowID - 1, the cache index for the event. When the ID is not stored, rowID stays
		/// 0 and the result is -1; RowID 42 gives index 41.
		/// </summary>
		public override int EventIDToIndex( Guid eventID )
		{
			int rowID = 0;

			lock( this.readConnection )
			{
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					this.findCommand.Transaction = transaction;
					this.findCommand.Parameters[ "@EntryID" ].Value = eventID.ToString( "B" );

					using( FbDataReader reader = this.findCommand.ExecuteReader( System.Data.CommandBehavior.SingleRow ) )
					{
						if( reader.Read() )
						{
							rowID = reader.GetInt32( 0 );
						} // if
					} // using
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				}
			}

			return rowID - 1;
		}

		/// <summary>
		/// Returns the single entry with this EntryID together with its durations, or null when it
		/// is absent. On that null path the finally block rolls back the read transaction instead
		/// of committing it.
		/// </summary>
		public override CodeProfilerData Retrieve( Guid eventID )
		{
			CombinedCodeProfilingEvent output = null;
			lock( this.readConnection )
			{
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					using( FbCommand command = this.readConnection.CreateCommand() )
					{
						command.CommandText = SelectCodeTraceByEntryID;
						command.Parameters.AddWithValue( "@EntryID", eventID.ToString( "B" ) );
						command.Transaction = transaction;
						using( FbDataReader reader = command.ExecuteReader() )
						{
							while( reader.Read() )
							{
								Guid incomingID = GetGuid( reader, 0 );
								string methodName = reader.GetString( 1 );
								DateTime startTime = new DateTime( reader.GetInt64(2) );
								string stackTrace = reader.GetString( 3 );
								string category = reader.GetString( 4 );
								string subcategory = reader.GetString( 5 );
								string appDomain = reader.GetString( 6 );
								int threadID = (int)reader.GetInt32( 7 );
								string user = reader.GetString( 8 );
								string process = reader.GetString( 9 );
								string parameters = reader.GetString( 10 );
								int callDepth = ( int )reader.GetInt32( 11 );
								Guid parentEntryID = GetGuid( reader, 12 );

								output = new CombinedCodeProfilingEvent( incomingID, methodName, category, subcategory, stackTrace, parameters, appDomain, threadID, process, user, startTime, callDepth, parentEntryID );

								break; // executes once
							} // while
						} // using
					} // using

					if( output == null )
					{
						return null;
					}

					// Durations are read in the same transaction as the entry row.
					AttachDurations( output, transaction );
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				} // finally
			}

			return output;
		}

		/// <summary>
		/// Returns the row named by the given entry's ParentEntryID together with its durations, or
		/// null when either the entry or its parent is not stored.
		/// </summary>
		public override CodeProfilerData RetrieveParent( Guid eventID )
		{
			CombinedCodeProfilingEvent output = null;
			lock( this.readConnection )
			{
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					this.parentCommand.Transaction = transaction;
					this.parentCommand.Parameters[ "@EntryID" ].Value = eventID.ToString( "B" );
					using( FbDataReader reader = this.parentCommand.ExecuteReader( System.Data.CommandBehavior.SingleRow ) )
					{
						while( reader.Read() )
						{
							Guid incomingID = GetGuid( reader, 0 );
							string methodName = reader.GetString( 1 );
							DateTime startTime = new DateTime( reader.GetInt64(2) );
							string stackTrace = reader.GetString( 3 );
							string category = reader.GetString( 4 );
							string subcategory = reader.GetString( 5 );
							string appDomain = reader.GetString( 6 );
							int threadID = (int)reader.GetInt32( 7 );
							string user = reader.GetString( 8 );
							string process = reader.GetString( 9 );
							string parameters = reader.GetString( 10 );
							int callDepth = ( int )reader.GetInt32( 11 );
							Guid parentEntryID = GetGuid( reader, 12 );

							output = new CombinedCodeProfilingEvent( incomingID, methodName, category, subcategory, stackTrace, parameters, appDomain, threadID, process, user, startTime, callDepth, parentEntryID );

							break; // executes once
						} // while
					} // using
					// Unlike Retrieve, this no-row path commits before returning null.
					if( output == null )
					{
						transaction.Commit();
						transaction = null;
						return null;
					}

					AttachDurations( output, transaction );
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				} // finally
			}

			return output;
		}

		/// <summary>
		/// Loads all duration rows for one event using the caller's transaction on the read
		/// connection; callers already hold the read connection lock. The EntryID comparison keeps
		/// only rows for this event.
		/// </summary>
		private void AttachDurations( CombinedCodeProfilingEvent data, FbTransaction transaction )
		{
			if( data == null ) return;

			using( FbCommand command = readConnection.CreateCommand() )
			{
				command.CommandText = string.Format( SelectDurationTrace, "'" + data.EventID.ToString( "B" ) + "'" );
				command.Transaction = transaction;
				using( FbDataReader durationReader = command.ExecuteReader() )
				{
					while( durationReader.Read() )
					{
						Guid eventID = GetGuid( durationReader, 0 );
						string subArea = durationReader.GetString( 1 );
						double duration = ( double )durationReader.GetDouble( 2 );
						int count = ( int )durationReader.GetInt32( 3 );
						if( eventID == data.EventID )
						{
							data.AddDuration( subArea, duration, count );
						}
					} // while
				} // using
			} //using
		}

		/// <summary>
		/// Counts trace rows whose ParentEntryID equals the given ID. The Guid is formatted
		/// straight into the SQL text in the same "B" format used on insert, and no stack-trace
		/// join is applied here.
		/// </summary>
		public override int CountChildren( Guid eventID )
		{
			int output = 0;

			lock( this.readConnection )
			{
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					using( FbCommand command = this.readConnection.CreateCommand() )
					{
						command.Transaction = transaction;
						command.CommandText = "SELECT COUNT(a.RowID) FROM Prf_CodeTrace a WHERE a.ParentEntryID='" + eventID.ToString( "B" ) + "'";
						output = Convert.ToInt32( command.ExecuteScalar() );
					}
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				}

				return output;
			}
		}

		// assumes eventIDs is a list of items of type Guid and will only attempt to compact these items
		private static string CompactEventIDs( IList eventIDs, int index, int length )
		{
			StringBuilder bld = new StringBuilder();
			for( int i = index; i < index + length; i++ )
			{
				if( ( i < 0 ) || ( i >= eventIDs.Count ) )
				{
					break;
				}

				Guid guid = ( Guid )eventIDs[ i ];
				if( bld.Length > 0 )
				{
					bld.Append( "," );
				}

				bld.Append( '\'' );
				bld.Append( guid.ToString( "B" ) );
				bld.Append( '\'' );
			}

			return bld.ToString();
		}

		/// <summary>
		/// Returns the children in RowID order with their durations, or null rather than an empty
		/// array when none exist. It uses the reusable childrenCommand under the read lock, and
		/// durations come in chunks of 500 as in RetrieveRangeNoCacheInternal.
		/// </summary>
		public override CodeProfilerData[] RetrieveChildren( Guid eventID )
		{
			Hashtable lookupTable = new Hashtable();
			ArrayList data = new ArrayList();
			ArrayList eventIDs = new ArrayList();
			lock( this.readConnection )
			{
				// first select all children
				FbTransaction transaction = null;
				try
				{
					transaction = this.readConnection.BeginTransaction( System.Data.IsolationLevel.ReadUncommitted );
					this.childrenCommand.Transaction = transaction;
					this.childrenCommand.Parameters[ "@EntryID" ].Value = eventID.ToString( "B" );
					using( FbDataReader reader = this.childrenCommand.ExecuteReader() )
					{
						while( reader.Read() )
						{
							// It is important that the ordering used in the
							// select query MATCHES the ordinal ordering
							// in the code below
							Guid localeventID = GetGuid( reader, 0 );
							string methodName = reader.GetString( 1 );
							DateTime startTime = new DateTime( reader.GetInt64(2) );
							string stackTrace = reader.GetString( 3 );
							string category = reader.GetString( 4 );
							string subcategory = reader.GetString( 5 );
							string appDomain = reader.GetString( 6 );
							int threadID = (int)reader.GetInt32( 7 );
							string user = reader.GetString( 8 );
							string process = reader.GetString( 9 );
							string parameters = reader.GetString( 10 );
							int callDepth = ( int )reader.GetInt32( 11 );
							Guid parentEntryID = GetGuid( reader, 12 );

							CombinedCodeProfilingEvent profileEvent = new CombinedCodeProfilingEvent( localeventID, methodName, category, subcategory, stackTrace, parameters, appDomain, threadID, process, user, startTime, callDepth, parentEntryID );

							data.Add( profileEvent );
							lookupTable[ localeventID ] = profileEvent;
							eventIDs.Add( localeventID );
						} // while
					} // using

					// If we didn't find any children, there is nothing to return
					if( data.Count == 0 )
					{
						transaction.Commit();
						transaction = null;
						return null;
					}

					// Only get durations if we have any rows
					if( eventIDs.Count > 0 )
					{
						// Build a mapping in chunks of 500
						for( int startIndex = 0; startIndex < eventIDs.Count; startIndex += 500 )
						{
							string lookupValue = CompactEventIDs( eventIDs, startIndex, 500 );
							if( lookupValue.Length == 0 )
							{
								break;
							}

							using( FbCommand command = this.readConnection.CreateCommand() )
							{
								command.Transaction = transaction;
								command.CommandText = string.Format( SelectDurationTrace, lookupValue );
								using( FbDataReader reader = command.ExecuteReader() )
								{
									while( reader.Read() )
									{
										// It is important that the ordering used in the
										// select query MATCHES the ordinal ordering
										// in the code below
										Guid localeventID = GetGuid( reader, 0 );
										string subOperation = reader.GetString( 1 );
										double subOperationDuration = reader.GetDouble( 2 );
										int subOperationCount = reader.GetInt32( 3 );

										CombinedCodeProfilingEvent data2 = ( CombinedCodeProfilingEvent )lookupTable[ localeventID ];
										if( data2 != null )
										{
											data2.AddDuration( subOperation, subOperationDuration, subOperationCount );
										}
									} // while
								} // using
							}//using
						} // for
					} // if
					transaction.Commit();
					transaction = null;
				}
				finally
				{
					if( transaction != null )
					{
						transaction.Rollback();
					}
				}
			}

			return ( CodeProfilerData[] )data.ToArray( typeof( CodeProfilerData ) );
		}

		/// <summary>
		/// Base disposal runs first, and the connections are disposed in the finally block even if
		/// it throws. Connections already closed are skipped, and errors raised while disposing the
		/// connections are swallowed.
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
					if( this.readConnection != null )
					{
						if( this.readConnection.State != ConnectionState.Closed )
						{
							lock( this.readConnection )
							{
								this.readConnection.Dispose();
							}
						}
					}
					if( this.writeConnection != null )
					{
						if( this.writeConnection.State != ConnectionState.Closed )
						{
							lock( this.writeConnection )
							{
								this.writeConnection.Dispose();
							}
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

#pragma warning restore 618
#pragma warning restore 1591
