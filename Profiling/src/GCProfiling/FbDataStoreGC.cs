/*
 * Stores GC profiling send and receive events in an embedded Firebird database and reads them back
 * as combined events. The constructor calls Connect, which opens a read and a write connection
 * through CreateConnection, builds the stored-procedure write commands and sets Count from the
 * highest RowID; only after that is the cache created. Insert retries InsertInternal, which
 * flattens events, gets a RowID per message from Prf_spInsertGCTrace, stores each distinct content
 * once by hash, raises Count for new messages and invalidates cached entries of messages already
 * stored. Reads go through Select, which runs two queries and merges their rows by RowID; a cache
 * index is always RowID minus 1. Locks are taken on the cache, then readConnection, then
 * writeConnection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using System.IO;

namespace Brareza.Profiling.GCProfiling
{
	/// <summary>
	/// Firebird-backed GC data store, the twin of SqlServerDataStoreGC: the same tables in the
	/// embedded ProfilerGC.fdb. The receipt index holds MessageID alone: with Receiver the key
	/// exceeds Firebird's index size limit.
	/// </summary>
	public class FbDataStoreGC : GCProfilerDataStore
	{
		/// <summary>
		/// Created for this type and reset in the constructor; each successful InsertInternal
		/// notifies it with the number of flattened events. It is exposed through the RateTracker
		/// property.
		/// </summary>
		RateTracker rateTracker;

		/// <summary>
		/// Run by InitializeDatabase split on ';'. Prf_GCTrace gives each MessageID one RowID. The
		/// send and receive tables have no unique key; the insert procedures prevent duplicates
		/// instead. The three content tables are keyed by hash, so equal content is stored once.
		/// The 'GC' row of Prf_Configuration holds the last RowID handed out and starts at 0.
		/// </summary>
		private const string SqlSchema = @"
			CREATE TABLE Prf_GCTrace (
				RowID int NOT NULL PRIMARY KEY,
				MessageID char(38) NOT NULL UNIQUE
			);

			CREATE TABLE Prf_GCTraceSend (
				MessageID char(38) NOT NULL,
				Channel blob sub_type 1,
				Sender varchar (255),
				SenderProcessName varchar (255),
				SendTime timestamp,
				SendTimeTicks bigint,
				Designation varchar (255),
				CorrelationRequestGuid char(38),
				CorrelationResponseGuid char(38),
				DestinationViewHash char(40),
				UserDataHash char(40),
				HeadersHash char(40)
			);

			CREATE INDEX Prf_IMessageIDSend ON Prf_GCTraceSend ( MessageID );

			CREATE TABLE Prf_GCTraceReceive (
				MessageID char(38) NOT NULL,
				Receiver varchar (255),
				ReceiverProcessName varchar (255),
				ReceiveTime timestamp,
				ReceiveTimeTicks bigint
			);

			CREATE INDEX Prf_IMessageIDReceiver ON Prf_GCTraceReceive ( MessageID );

			CREATE TABLE Prf_GCViews (
				Hash char (40) NOT NULL PRIMARY KEY,
				""VIEW"" blob sub_type 1 NOT NULL
			);

			CREATE TABLE Prf_GCUserData (
				Hash char (40) NOT NULL PRIMARY KEY,
				UserData blob sub_type 0 NOT NULL
			);

			CREATE TABLE Prf_GCHeaders (
				Hash char (40) NOT NULL PRIMARY KEY,
				Headers blob sub_type 1 NOT NULL
			);

			CREATE TABLE Prf_Configuration (
				Category varchar (32) NOT NULL PRIMARY KEY,
				CurrRowID int NOT NULL
			);
			INSERT INTO Prf_Configuration (Category, CurrRowID) VALUES ('GC', 0);
			";

		/// <summary>
		/// The statements of SqlServerDataStoreGC as procedures; the commands pass their
		/// parameters in the order declared here.
		/// </summary>
		private static readonly string[] SqlSchemaProcsAndFunctions = new string[]
		{
			@"CREATE PROCEDURE Prf_spNextGCRowID
			RETURNS (nextRowID int)
			AS
			BEGIN
				SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'GC' INTO :nextRowID;
				nextRowID = nextRowID + 1;
				UPDATE Prf_Configuration SET CurrRowID = :nextRowID WHERE Category = 'GC';
				suspend;
			END",
			@"CREATE PROCEDURE Prf_spUpdateCount
			RETURNS (countVal int)
			AS
			BEGIN
				SELECT max(RowID) FROM Prf_GCTrace INTO :countVal;
				IF (countVal IS NULL) THEN
					countVal = 0;
				UPDATE Prf_Configuration SET CurrRowID = :countVal WHERE Category = 'GC';
				suspend;
			END",
			// The new RowID for a message seen first, or the existing RowID negated.
			@"CREATE PROCEDURE Prf_spInsertGCTrace (MessageID char(38))
			RETURNS (newRowID int)
			AS
			BEGIN
				SELECT RowID FROM Prf_GCTrace WHERE MessageID = :MessageID INTO :newRowID;
				IF (newRowID IS NULL) THEN
				BEGIN
					SELECT * FROM Prf_spNextGCRowID INTO :newRowID;
					INSERT INTO Prf_GCTrace (RowID, MessageID) VALUES (:newRowID, :MessageID);
				END
				ELSE
					newRowID = -newRowID;
				suspend;
			END",
			@"CREATE PROCEDURE Prf_spInsertGCTraceSend (
				MessageID char(38),
				Channel blob sub_type 1,
				Sender varchar (255),
				SenderProcessName varchar (255),
				SendTime timestamp,
				SendTimeTicks bigint,
				Designation varchar (255),
				CorrelationRequestGuid char(38),
				CorrelationResponseGuid char(38),
				DestinationViewHash char(40),
				UserDataHash char(40),
				HeadersHash char(40))
			AS
			BEGIN
				IF (NOT EXISTS (SELECT 1 FROM Prf_GCTraceSend WHERE MessageID = :MessageID)) THEN
					INSERT INTO Prf_GCTraceSend (MessageID, Channel, Sender, SenderProcessName, SendTime, SendTimeTicks, Designation, CorrelationRequestGuid, CorrelationResponseGuid, DestinationViewHash, UserDataHash, HeadersHash) VALUES (:MessageID, :Channel, :Sender, :SenderProcessName, :SendTime, :SendTimeTicks, :Designation, :CorrelationRequestGuid, :CorrelationResponseGuid, :DestinationViewHash, :UserDataHash, :HeadersHash);
			END",
			@"CREATE PROCEDURE Prf_spInsertGCTraceReceive (
				MessageID char(38),
				Receiver varchar (255),
				ReceiverProcessName varchar (255),
				ReceiveTime timestamp,
				ReceiveTimeTicks bigint)
			AS
			BEGIN
				IF (NOT EXISTS (SELECT 1 FROM Prf_GCTraceReceive WHERE MessageID = :MessageID AND Receiver = :Receiver)) THEN
					INSERT INTO Prf_GCTraceReceive (MessageID, Receiver, ReceiverProcessName, ReceiveTime, ReceiveTimeTicks) VALUES (:MessageID, :Receiver, :ReceiverProcessName, :ReceiveTime, :ReceiveTimeTicks);
			END",
			@"CREATE PROCEDURE Prf_spInsertGCView (Hash char(40), ViewText blob sub_type 1)
			AS
			BEGIN
				IF (NOT EXISTS (SELECT 1 FROM Prf_GCViews WHERE Hash = :Hash)) THEN
					INSERT INTO Prf_GCViews (Hash, ""VIEW"") VALUES (:Hash, :ViewText);
			END",
			@"CREATE PROCEDURE Prf_spInsertGCUserData (Hash char(40), UserData blob sub_type 0)
			AS
			BEGIN
				IF (NOT EXISTS (SELECT 1 FROM Prf_GCUserData WHERE Hash = :Hash)) THEN
					INSERT INTO Prf_GCUserData (Hash, UserData) VALUES (:Hash, :UserData);
			END",
			@"CREATE PROCEDURE Prf_spInsertGCHeader (Hash char(40), Headers blob sub_type 1)
			AS
			BEGIN
				IF (NOT EXISTS (SELECT 1 FROM Prf_GCHeaders WHERE Hash = :Hash)) THEN
					INSERT INTO Prf_GCHeaders (Hash, Headers) VALUES (:Hash, :Headers);
			END",
			@"CREATE PROCEDURE Prf_spClearGCTrace
			AS
			BEGIN
				DELETE FROM Prf_GCTrace;
				DELETE FROM Prf_GCTraceSend;
				DELETE FROM Prf_GCTraceReceive;
				DELETE FROM Prf_GCViews;
				DELETE FROM Prf_GCUserData;
				DELETE FROM Prf_GCHeaders;
				UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'GC';
			END"
		};

		/// <summary>
		/// Firebird returns one result set per command, so the send rows and the receipt rows of
		/// SqlServerDataStoreGC's select are two queries over the same condition ({0}).
		/// </summary>
		private const string SelectGCSend = @"SELECT a.RowID, a.MessageID, s.Channel, s.Sender, s.SenderProcessName, s.SendTime, s.SendTimeTicks, s.Designation, s.CorrelationRequestGuid, s.CorrelationResponseGuid, v.""VIEW"", ud.UserData, h.Headers FROM Prf_GCTrace a JOIN Prf_GCTraceSend s ON a.MessageID = s.MessageID LEFT JOIN Prf_GCViews v ON s.DestinationViewHash = v.Hash LEFT JOIN Prf_GCUserData ud ON s.UserDataHash = ud.Hash LEFT JOIN Prf_GCHeaders h ON s.HeadersHash = h.Hash WHERE {0} ORDER BY a.RowID ASC";
		/// <summary>
		/// The left join returns every matching Prf_GCTrace row at least once, with null receipt
		/// columns when the message has no receipt; Select relies on this to give each merged event
		/// a receipt list.
		/// </summary>
		private const string SelectGCReceive = @"SELECT a.RowID, a.MessageID, r.Receiver, r.ReceiverProcessName, r.ReceiveTime, r.ReceiveTimeTicks FROM Prf_GCTrace a LEFT JOIN Prf_GCTraceReceive r ON a.MessageID = r.MessageID WHERE {0} ORDER BY a.RowID ASC";
		private const string ByRange = "a.RowID >= @Index AND a.RowID < (@Index + @Length)";
		/// <summary>
		/// MessageID is UNIQUE in Prf_GCTrace, so this condition matches at most one row.
		/// </summary>
		private const string ByMessageID = "a.MessageID = @MessageID";

		/// <summary>
		/// Reads lock readConnection and writes lock writeConnection, so a select and an insert
		/// lock different objects.
		/// </summary>
		private FbConnection readConnection;
		private FbConnection writeConnection;

		/// <summary>
		/// Built on writeConnection by CreateWriteCommands and reused by every insert, which binds
		/// them to its own transaction. Connect disposes and rebuilds them whenever it replaces the
		/// write connection.
		/// </summary>
		private FbCommand entryCommand;
		private FbCommand sendEntryCommand;
		private FbCommand receiveEntryCommand;
		private FbCommand viewEntryCommand;
		private FbCommand userDataEntryCommand;
		private FbCommand headersEntryCommand;
		private FbCommand clearCommand;

		public FbDataStoreGC()
		{
			rateTracker = new RateTracker(typeof(FbDataStoreGC));

			rateTracker.Reset();

			// Connect runs before the cache exists; UpdateCount checks Cache for null.
			Connect();

			this.Cache = new ProfilerDataStoreCache(this);
		}

		public FirebirdSql.Data.FirebirdClient.FbConnection ReadConnection
		{
			get { return readConnection; }
		}

		public FirebirdSql.Data.FirebirdClient.FbConnection WriteConnection
		{
			get { return writeConnection; }
		}

		Hashtable stackTraces = new Hashtable();

		/// <summary>
		/// Opens the embedded ProfilerGC.fdb in the working directory, creating it when missing.
		/// Returns null on any failure.
		/// </summary>
		internal FirebirdSql.Data.FirebirdClient.FbConnection CreateConnection()
		{
			// Serializes the existence check, the creation and the schema setup, so two callers
			// can't both find the file missing and create it.
			lock (this)
			{
				try
				{
					FbConnectionStringBuilder connectionStringBuilder = new FbConnectionStringBuilder();
					connectionStringBuilder.ServerType = FbServerType.Embedded;
					// The embedded engine here is Firebird 3's client library; without pooling the process can exit.
					connectionStringBuilder.ClientLibrary = "libfbclient.so.2";
					connectionStringBuilder.Pooling = false;
					// A relative name, resolved against the current directory, and the same name
					// the FileInfo check below uses; the two must change together.
					connectionStringBuilder.Database = "ProfilerGC.fdb";
					connectionStringBuilder.UserID = "foo";
					connectionStringBuilder.Password = "bar";

					FirebirdSql.Data.FirebirdClient.FbConnection con;
					bool initialize = false;

					FileInfo fi = new FileInfo("ProfilerGC.fdb");
					if (fi.Exists)
					{
						try
						{
							con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
							con.Open();
						}
						catch 
						{
							// A file that exists but won't open is deleted and created empty, so
							// its stored traces are lost; initialize makes the new file get the
							// schema.
							fi.Delete();
							initialize = true;
							FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(connectionStringBuilder.ToString(), overwrite: true);
							con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
							con.Open();
						}
					}
					else
					{
						// In Connect, only the first of the two calls can take this path; the
						// second finds the file the first created.
						FirebirdSql.Data.FirebirdClient.FbConnection.CreateDatabase(connectionStringBuilder.ToString(), overwrite: true);
						con = new FirebirdSql.Data.FirebirdClient.FbConnection(connectionStringBuilder.ToString());
						con.Open();
						initialize = true;
					}

					// A new database gets the schema; only a database that already existed is
					// checked for schema updates.
					if (initialize)
					{
						InitializeDatabase(con);
					}
					else
					{
						EnsureSchemaLatest(con);
					}

					return con;
				}
				catch
				{
					// Any failure, including one while creating the schema, ends here; Connect
					// turns the null into its "Database unavailable." exception.
					return null;
				}
			}
		}

		void EnsureSchemaLatest(FbConnection connection)
		{
		}

		/// <summary>
		/// The tables split on ';' (they hold none inside a statement), then each procedure whole.
		/// </summary>
		private void InitializeDatabase(FbConnection connection)
		{
			// The text after the last ';' is whitespace, which trims to empty and is skipped. The
			// INSERT that seeds the 'GC' row with 0 runs here too, and Prf_spNextGCRowID reads
			// that row.
			foreach (string text in SqlSchema.Split(';'))
			{
				string commandText = text.Trim();
				if (commandText.Length > 0)
				{
					using (FbCommand command = connection.CreateCommand())
					{
						command.CommandText = commandText;
						command.ExecuteNonQuery();
					}
				}
			}

			// The procedure bodies contain ';', so each is sent as one statement.
			// Prf_spInsertGCTrace selects from Prf_spNextGCRowID, which is created earlier in the
			// array.
			foreach (string procedure in SqlSchemaProcsAndFunctions)
			{
				using (FbCommand command = connection.CreateCommand())
				{
					command.CommandText = procedure;
					command.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Opens a read and a write connection to the same file, builds the write commands and
		/// takes the count from the highest RowID.
		/// </summary>
		private void Connect()
		{
			// The old connections are disposed under their own locks, so a read or write that
			// holds one finishes first.
			if (readConnection != null)
			{
				lock (readConnection)
				{
					readConnection.Dispose();
				}
			}

			if (writeConnection != null)
			{
				lock (writeConnection)
				{
					// The commands belong to the old write connection, so they are disposed with
					// it and rebuilt below on the new one.
					DestroyWriteCommands();
					writeConnection.Dispose();
				}
			}

			// The first call creates and initializes a missing file, so the second call opens the
			// existing file.
			FbConnection rc = CreateConnection();
			if (rc == null)
			{
				throw new Exception("Database unavailable.");
			}
			lock (rc)
			{
				readConnection = rc;

				FbConnection wc = CreateConnection();
				if (wc == null)
				{
					throw new Exception("Database unavailable.");
				}
				lock (wc)
				{
					writeConnection = wc;
					CreateWriteCommands();
					// Resets the RowID counter to the highest stored RowID and sets Count; on a
					// reconnect, when the cache exists, it is cleared too.
					UpdateCount();
				}
			}
		}

		/// <summary>
		/// Parameters are added with null values and filled by name before each execution;
		/// UpdateCount also uses this for a command it disposes at once.
		/// </summary>
		private FbCommand CreateProcedureCommand(string name, params string[] parameters)
		{
			FbCommand command = writeConnection.CreateCommand();
			command.CommandText = name;
			command.CommandType = CommandType.StoredProcedure;
			foreach (string parameter in parameters)
			{
				// Procedure parameters bind by position, so the names here must follow the
				// declaration order of the procedure.
				command.Parameters.AddWithValue(parameter, null);
			}
			return command;
		}

		private void CreateWriteCommands()
		{
			entryCommand = CreateProcedureCommand("Prf_spInsertGCTrace", "@MessageID");
			sendEntryCommand = CreateProcedureCommand("Prf_spInsertGCTraceSend", "@MessageID", "@Channel", "@Sender", "@SenderProcessName", "@SendTime", "@SendTimeTicks", "@Designation", "@CorrelationRequestGuid", "@CorrelationResponseGuid", "@DestinationViewHash", "@UserDataHash", "@HeadersHash");
			receiveEntryCommand = CreateProcedureCommand("Prf_spInsertGCTraceReceive", "@MessageID", "@Receiver", "@ReceiverProcessName", "@ReceiveTime", "@ReceiveTimeTicks");
			viewEntryCommand = CreateProcedureCommand("Prf_spInsertGCView", "@Hash", "@View");
			userDataEntryCommand = CreateProcedureCommand("Prf_spInsertGCUserData", "@Hash", "@UserData");
			headersEntryCommand = CreateProcedureCommand("Prf_spInsertGCHeader", "@Hash", "@Headers");
			clearCommand = CreateProcedureCommand("Prf_spClearGCTrace");
		}

		private void DestroyWriteCommands()
		{
			entryCommand.Dispose();
			sendEntryCommand.Dispose();
			receiveEntryCommand.Dispose();
			viewEntryCommand.Dispose();
			userDataEntryCommand.Dispose();
			headersEntryCommand.Dispose();
			clearCommand.Dispose();
		}

		/// <summary>
		/// Locks are taken in the order cache, read, write, as in the other stores.
		/// </summary>
		public sealed override void Clear()
		{
			// All three locks are held, so no read or insert runs while the tables are emptied and
			// the counter reset.
			lock (Cache.SyncRoot)
			{
				lock (readConnection)
				{
					lock (writeConnection)
					{
						FbTransaction transaction = null;
						try
						{
							transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
							clearCommand.Transaction = transaction;
							clearCommand.ExecuteNonQuery();
							transaction.Commit();
							transaction = null;

							// Reached only after the commit; on failure the finally rolls back and
							// the exception propagates, so UpdateCount below is skipped too.
							SetCount(0);
							Cache.ClearCache();
						}
						finally
						{
							if (transaction != null)
							{
								transaction.Rollback();
							}
						}
						// Reads the highest RowID again, 0 after a successful clear, writes it
						// back to the counter and clears the cache a second time.
						UpdateCount();
					}
				}
			}
		}

		/// <summary>
		/// Tries up to three times and reconnects when the write connection is closed. An exception
		/// on the third attempt is rethrown; earlier failures are only traced.
		/// </summary>
		public sealed override void Insert(ICollection data)	
		{
			// Attempts 0 to 2. A failed InsertInternal rolls back its whole transaction, so the
			// next attempt repeats the full batch, and the insert procedures skip rows that
			// already exist.
			for (int i = 0; i < 3; i++)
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
						// A Connect failure on attempt 0 or 1 is only traced; the connection is
						// then still closed, so the insert below is skipped and the loop goes on.
						if (i >= 2)
						{
							throw;
						}
					}
				}

				// Checked again because Connect above may have replaced the connection or left it
				// closed.
				if (writeConnection.State != ConnectionState.Closed)
				{
					try
					{
						InsertInternal(data);
					}
					catch (Exception e)
					{
						Trace.WriteLine(e.ToString());
						if (i >= 2)
						{
							throw;
						}
						// A failure before the third attempt goes straight to the next attempt.
						continue;
					}
					// Leaves the loop after the first successful insert.
					break;
				}
			}
		}

		internal RateTracker RateTracker
		{
			get { return rateTracker; }
		}

		/// <summary>
		/// Flattens combined events into their send and receive events and writes them in one
		/// transaction. Destinations, user data and headers are kept once per distinct hash.
		/// </summary>
		protected virtual void InsertInternal(ICollection data)
		{
			// An empty collection returns before any transaction, so Count and the rate tracker
			// are not touched.
			if (data.Count == 0)
			{
				return;
			}

			List<GCProfilerData> events = new List<GCProfilerData>();
			foreach (GCProfilerData item in data)
			{
				// A combined event is split into its send and its receipts; a null SendEvent or
				// ReceiveEvents adds nothing. Other items are added as they are.
				CombinedGCProfilingEvent combined = item as CombinedGCProfilingEvent;
				if (combined != null)
				{
					if (combined.SendEvent != null)
					{
						events.Add(combined.SendEvent);
					}
					if (combined.ReceiveEvents != null)
					{
						foreach (ReceiveEvent receive in combined.ReceiveEvents)
						{
							events.Add(receive);
						}
					}
				}
				else
				{
					events.Add(item);
				}
			}

			// Filled inside the lock but used only after the commit and after the lock is
			// released; if the transaction fails, the exception leaves before any cache entry is
			// invalidated.
			List<int> invalidCacheIndices = new List<int>();
			lock (writeConnection)
			{
				int rowsAdded = 0;
				// Count is read under the write lock. For example, Count 10 and three new messages
				// give RowIDs 11 to 13 and then SetCount(13).
				int previousCount = (int)Count;

				FbTransaction transaction = null;
				try
				{
					// All six commands share one transaction, so the batch is committed or rolled
					// back as a whole.
					transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
					entryCommand.Transaction = transaction;
					sendEntryCommand.Transaction = transaction;
					receiveEntryCommand.Transaction = transaction;
					viewEntryCommand.Transaction = transaction;
					userDataEntryCommand.Transaction = transaction;
					headersEntryCommand.Transaction = transaction;

					foreach (GCProfilerData item in events)
					{
						int id = 0;
						if (item is SendEvent)
						{
							SendEvent send = (SendEvent)item;

							// The "B" format gives 38 characters with braces, the width of the
							// char(38) columns; GetGuid parses the same text back.
							entryCommand.Parameters["@MessageID"].Value = send.MessageID.ToString("B");
							// The procedure returns a new RowID or the negated existing one. With
							// the counter at 4 a new message gets 5; the same message again
							// returns -5.
							id = Convert.ToInt32(entryCommand.ExecuteScalar());

							// The list and the dictionary are flattened to strings by
							// SqlServerDataStoreGC's helpers; Select turns them back with
							// SplitList and SplitDictionary.
							string sendDestination = SqlServerDataStoreGC.CombineList(send.Destination);
							string sendHeaders = SqlServerDataStoreGC.CombineDictionary(send.Headers);

							// A null or empty string gets no hash and no content row, and Select's
							// left join then reads the column back as null.
							object destinationHash = string.IsNullOrEmpty(sendDestination) ? DBNull.Value : (object)GetHash(sendDestination);
							// Only null user data is skipped; an empty array is hashed and stored.
							object userDataHash = (send.UserData == null) ? DBNull.Value : (object)GetHash(send.UserData);
							object headersHash = string.IsNullOrEmpty(sendHeaders) ? DBNull.Value : (object)GetHash(sendHeaders);

							sendEntryCommand.Parameters["@MessageID"].Value = send.MessageID.ToString("B");
							sendEntryCommand.Parameters["@Channel"].Value = send.Channel;
							sendEntryCommand.Parameters["@Sender"].Value = send.Sender;
							sendEntryCommand.Parameters["@SenderProcessName"].Value = send.SenderProcessName;
							sendEntryCommand.Parameters["@SendTime"].Value = send.SendTime;
							sendEntryCommand.Parameters["@SendTimeTicks"].Value = send.SendTime.Ticks;
							sendEntryCommand.Parameters["@Designation"].Value = send.Designation;
							sendEntryCommand.Parameters["@CorrelationRequestGuid"].Value = send.CorrelationRequestGuid.ToString("B");
							sendEntryCommand.Parameters["@CorrelationResponseGuid"].Value = send.CorrelationResponseGuid.ToString("B");
							sendEntryCommand.Parameters["@DestinationViewHash"].Value = destinationHash;
							sendEntryCommand.Parameters["@UserDataHash"].Value = userDataHash;
							sendEntryCommand.Parameters["@HeadersHash"].Value = headersHash;
							// The procedure writes nothing when the MessageID already has a send
							// row, so a repeated send keeps the first one's fields. The content
							// procedures below likewise skip a hash already stored.
							sendEntryCommand.ExecuteNonQuery();

							if (destinationHash != DBNull.Value)
							{
								viewEntryCommand.Parameters["@Hash"].Value = destinationHash;
								viewEntryCommand.Parameters["@View"].Value = sendDestination;
								viewEntryCommand.ExecuteNonQuery();
							}

							if (userDataHash != DBNull.Value)
							{
								userDataEntryCommand.Parameters["@Hash"].Value = userDataHash;
								userDataEntryCommand.Parameters["@UserData"].Value = send.UserData;
								userDataEntryCommand.ExecuteNonQuery();
							}

							if (headersHash != DBNull.Value)
							{
								headersEntryCommand.Parameters["@Hash"].Value = headersHash;
								headersEntryCommand.Parameters["@Headers"].Value = sendHeaders;
								headersEntryCommand.ExecuteNonQuery();
							}
						}
						else if (item is ReceiveEvent)
						{
							ReceiveEvent receive = (ReceiveEvent)item;

							entryCommand.Parameters["@MessageID"].Value = receive.MessageID.ToString("B");
							// A receipt also goes through the entry procedure, so a receipt seen
							// before its send still creates the RowID; Select then returns that
							// message without a SendEvent.
							id = Convert.ToInt32(entryCommand.ExecuteScalar());

							// Skipped by the procedure when this MessageID already has a receipt
							// from this Receiver, so each receiver counts once per message.
							receiveEntryCommand.Parameters["@MessageID"].Value = receive.MessageID.ToString("B");
							receiveEntryCommand.Parameters["@Receiver"].Value = receive.Receiver;
							receiveEntryCommand.Parameters["@ReceiverProcessName"].Value = receive.ReceiverProcessName;
							receiveEntryCommand.Parameters["@ReceiveTime"].Value = receive.ReceiveTime;
							receiveEntryCommand.Parameters["@ReceiveTimeTicks"].Value = receive.ReceiveTime.Ticks;
							receiveEntryCommand.ExecuteNonQuery();
						}

						// A negative id is the row of a message already stored: its cached entry
						// is stale rather than a new row.
						if (id > 0)
						{
							rowsAdded++;
						}
						else
						{
							// For example, a send of a new message in a batch gets RowID 5 and a
							// receipt of it later in the same batch returns -5, so cache index 4
							// is invalidated.
							invalidCacheIndices.Add(-id);
						}
					}

					transaction.Commit();
					transaction = null;

					// Set only after the commit, so a rolled-back batch leaves Count as it was.
					if (rowsAdded > 0)
					{
						SetCount(previousCount + rowsAdded);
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

			foreach (int index in invalidCacheIndices)
			{
				// RowIDs start at 1 while cache indices start at 0.
				Cache.Invalidate(index - 1);
			}

			// Counts flattened events, not collection items: one combined event with a send and
			// two receipts adds 3.
			rateTracker.Notify(events.Count);
		}

		/// <summary>
		/// Resets the counter to the highest stored RowID, or 0, and uses it as the count.
		/// </summary>
		internal void UpdateCount()
		{
			// Prf_spUpdateCount writes the highest RowID back to the counter, so the next new
			// message continues from it. For example, stored RowIDs 1 to 7 give count 7 and the
			// next RowID 8; empty tables give 0.
			lock (writeConnection)
			{
				FbTransaction transaction = null;
				try
				{
					transaction = writeConnection.BeginTransaction(IsolationLevel.ReadCommitted);
					long count;
					// A one-off command on the write connection, disposed here instead of being
					// kept with the write commands.
					using (FbCommand command = CreateProcedureCommand("Prf_spUpdateCount"))
					{
						command.Transaction = transaction;
						count = Convert.ToInt64(command.ExecuteScalar());
					}
					transaction.Commit();
					transaction = null;

					SetCount(count);
					// Cache is still null during the first Connect.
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

		internal Guid GetGuid(FirebirdSql.Data.FirebirdClient.FbDataReader reader, int index)
		{
			string s = reader.GetString(index);
			return new Guid(s);
		}

		/// <summary>
		/// Uses the same three-attempt policy as Insert. Returns null only if the connection stays
		/// closed on every attempt.
		/// </summary>
		protected override GCProfilerData[] RetrieveRangeNoCache(int index, int length)
		{
			for (int i = 0; i < 3; i++)
			{
				// Unlike Insert, a Connect failure here is never rethrown; only a read failure on
				// the third attempt is.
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
						if (i >= 2)
						{
							throw;
						}
						continue;
					}
				}
			}

			return null;
		}

		GCProfilerData[] RetrieveRangeNoCacheInternal(int index, int length)
		{
			// Cache indices start at 0 while RowIDs start at 1.
			return Select(ByRange, "@Index", index + 1, "@Length", length);
		}

		/// <summary>
		/// Reads uncommitted data, so rows from an insert still in progress can show up. Returns
		/// null when no row has the id.
		/// </summary>
		public override GCProfilerData Retrieve(Guid messageID)
		{
			// Queries the database directly, not through the cache; because of the UNIQUE
			// MessageID the array has at most one element.
			GCProfilerData[] traces = Select(ByMessageID, "@MessageID", messageID.ToString("B"));
			if (traces.Length > 0)
			{
				return traces[0];
			}

			return null;
		}

		/// <summary>
		/// The combined events of the rows matching the condition, in RowID order: the send rows,
		/// then the receipts merged into them. A message with receipts only has no SendEvent.
		/// </summary>
		private GCProfilerData[] Select(string condition, params object[] parameters)
		{
			// Keyed by RowID, so the result comes out in RowID order and each receipt row finds
			// the event of its send row.
			SortedDictionary<int, CombinedGCProfilingEvent> traces = new SortedDictionary<int, CombinedGCProfilingEvent>();

			lock (readConnection)
			{
				FbTransaction transaction = null;
				try
				{
					// Both queries run in this one transaction, which is committed after reading
					// and rolled back if a read throws.
					transaction = readConnection.BeginTransaction(IsolationLevel.ReadUncommitted);
					using (FbCommand command = CreateSelectCommand(SelectGCSend, condition, transaction, parameters))
					using (FbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							SendEvent send = new SendEvent();
							// The column numbers follow the column list of SelectGCSend and must
							// change with it; column 5 is not read.
							send.MessageID = GetGuid(reader, 1);
							send.Channel = reader.GetString(2);
							send.Sender = reader.GetString(3);
							send.SenderProcessName = reader.GetString(4);
							// The ticks keep the full precision of the time.
							send.SendTime = new DateTime(reader.GetInt64(6));
							send.Designation = reader.GetString(7);
							send.CorrelationRequestGuid = GetGuid(reader, 8);
							send.CorrelationResponseGuid = GetGuid(reader, 9);
							send.Destination = reader.IsDBNull(10) ? null : SqlServerDataStoreGC.SplitList(reader.GetString(10));
							// The user data is a blob of sub_type 0 and comes back as a byte
							// array.
							send.UserData = reader.IsDBNull(11) ? null : (byte[])reader.GetValue(11);
							send.Headers = reader.IsDBNull(12) ? null : SqlServerDataStoreGC.SplitDictionary(reader.GetString(12));

							CombinedGCProfilingEvent combined = new CombinedGCProfilingEvent();
							combined.MessageID = send.MessageID;
							combined.SendEvent = send;
							traces[reader.GetInt32(0)] = combined;
						}
					}

					// The same condition and parameter pairs are bound again to this second
					// command.
					using (FbCommand command = CreateSelectCommand(SelectGCReceive, condition, transaction, parameters))
					using (FbDataReader reader = command.ExecuteReader())
					{
						while (reader.Read())
						{
							int rowID = reader.GetInt32(0);
							Guid messageID = GetGuid(reader, 1);

							CombinedGCProfilingEvent combined;
							// A message with receipts but no send row gets an event holding only
							// its MessageID.
							if (!traces.TryGetValue(rowID, out combined))
							{
								combined = new CombinedGCProfilingEvent();
								combined.MessageID = messageID;
								traces[rowID] = combined;
							}

							// Created for every row this query returns, so a message with no
							// receipts still gets an empty list from its null left-join row.
							if (combined.ReceiveEvents == null)
							{
								combined.ReceiveEvents = new List<ReceiveEvent>();
							}

							// A null Receiver comes from the left join and means no receipt.
							if (!reader.IsDBNull(2))
							{
								// A message with several receivers has one row per receiver under
								// the same RowID, all merged into one event.
								ReceiveEvent receive = new ReceiveEvent();
								receive.MessageID = messageID;
								receive.Receiver = reader.GetString(2);
								receive.ReceiverProcessName = reader.GetString(3);
								// Read from the ticks column, as for the send time.
								receive.ReceiveTime = new DateTime(reader.GetInt64(5));
								combined.ReceiveEvents.Add(receive);
							}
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

			// The values enumerate in ascending RowID order.
			int n = 0;
			GCProfilerData[] items = new GCProfilerData[traces.Count];
			foreach (CombinedGCProfilingEvent combined in traces.Values)
			{
				items[n++] = combined;
			}
			return items;
		}

		/// <summary>
		/// parameters holds name and value pairs.
		/// </summary>
		private FbCommand CreateSelectCommand(string select, string condition, FbTransaction transaction, object[] parameters)
		{
			FbCommand command = readConnection.CreateCommand();
			// Only the condition text is put in through string.Format; values always go in as
			// parameters.
			command.CommandText = string.Format(select, condition);
			command.Transaction = transaction;
			// The array must hold an even number of entries: RetrieveRange with index 0 and length
			// 10 passes "@Index", 1, "@Length", 10, two pairs.
			for (int i = 0; i < parameters.Length; i += 2)
			{
				command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
			}
			return command;
		}

		/// <summary>
		/// Errors while closing the connections are swallowed, so Dispose never throws after the
		/// base class has been disposed.
		/// </summary>
		public override void Dispose()
		{
			// The connections are closed in the finally even when base.Dispose throws.
			try
			{
				base.Dispose();
			}
			finally
			{
				try
				{
					// Each connection is disposed under its own lock, so a read or write in
					// progress finishes first; a connection already closed is skipped.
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
