/*
 * Stores GC profiling send and receive events in SQL Server and reads them back as combined
 * per-message records. Connect opens separate read and write connections, prepares reusable
 * commands on each, rebuilds the schema when any GC table or the row-ID procedure is missing, and
 * then syncs the stored count. Inserts flatten combined events and give each message a one-based
 * RowID from a counter in Prf_Configuration. Views, user data and headers are stored once per
 * hash, and range reads map zero-based cache indices onto RowIDs. The connection objects double as
 * locks, taken read before write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using Brareza.Profiling.Support;

namespace Brareza.Profiling.GCProfiling {
	public class SqlServerDataStoreGC : GCProfilerDataStore {
		/// <summary>
		/// Batch that yields 1 only when all six Prf_GC tables and the row-ID procedure exist, and
		/// 0 otherwise. Prf_Configuration is not checked here because SqlSchema creates it when it
		/// is absent.
		/// </summary>
		private const string SqlSchemaApplied = @"
			if 
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
                not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTraceSend]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
                not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTraceReceive]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCViews]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCUserData]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCHeaders]') and OBJECTPROPERTY(id, N'IsUserTable') = 1) or
				not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextGCRowID]') )
						
				select 0;
			else
				select 1;
			";

		/// <summary>
		/// Drops and recreates every GC table, so any stored trace data is lost. Prf_Configuration
		/// is kept if present, but its 'GC' row is reset to 0 so RowIDs restart at 1. The procedure
		/// is dropped here and created separately from SqlSchemaProcsAndFunctions.
		/// </summary>
		private const string SqlSchema = @"
			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTrace]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCTrace;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTraceSend]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCTraceSend;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCTraceReceive]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCTraceReceive;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCViews]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCViews;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCUserData]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCUserData;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_GCHeaders]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
				DROP TABLE dbo.Prf_GCHeaders;

			if exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_spNextGCRowID]'))
				DROP PROCEDURE dbo.Prf_spNextGCRowID;

			CREATE TABLE dbo.Prf_GCTrace (
				RowID int PRIMARY KEY NOT NULL , 
				MessageID uniqueidentifier UNIQUE NOT NULL
			);

            CREATE INDEX Prf_IMessageID ON dbo.Prf_GCTrace ( MessageID );
			
			CREATE TABLE dbo.Prf_GCTraceSend (
				MessageID uniqueidentifier NOT NULL ,
                Channel ntext ,
                Sender varchar (255),
                SenderProcessName varchar (255),
                SendTime datetime, 
                SendTimeTicks bigint,
                Designation varchar(255),
                CorrelationRequestGuid uniqueidentifier, 
                CorrelationResponseGuid uniqueidentifier, 
                DestinationViewHash char(40), 
                UserDataHash char(40), 
                HeadersHash char(40)
			);

            CREATE INDEX Prf_IMessageID ON dbo.Prf_GCTraceSend ( MessageID );

			CREATE TABLE dbo.Prf_GCTraceReceive (
				MessageID uniqueidentifier NOT NULL ,
                Receiver varchar(255),
                ReceiverProcessName varchar(255), 
                ReceiveTime datetime, 
                ReceiveTimeTicks bigint
			);

            CREATE INDEX Prf_IMessageIDReceiver ON dbo.Prf_GCTraceReceive ( MessageID, Receiver );

			CREATE TABLE dbo.Prf_GCViews (
				Hash char (40) PRIMARY KEY NOT NULL ,
                [View] ntext NOT NULL
			);

			CREATE TABLE dbo.Prf_GCUserData (
				Hash char (40) PRIMARY KEY NOT NULL ,
                UserData image NOT NULL
			);

			CREATE TABLE dbo.Prf_GCHeaders (
				Hash char (40) PRIMARY KEY NOT NULL ,
                Headers ntext NOT NULL
			);

			if not exists (select * from dbo.sysobjects where id = object_id(N'[dbo].[Prf_Configuration]') and OBJECTPROPERTY(id, N'IsUserTable') = 1)
			begin
				CREATE TABLE dbo.Prf_Configuration (
					Category varchar (32) PRIMARY KEY NOT NULL ,
					CurrRowID int NOT NULL 
				);
				INSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('GC', 0);
			end
			else
			begin
				if not exists ( select top 1 * from dbo.Prf_Configuration where Category = 'GC' )
					INSERT INTO dbo.Prf_Configuration (Category, CurrRowID) VALUES ('GC', 0);
				else
					UPDATE dbo.Prf_Configuration SET CurrRowID=0 WHERE Category='GC';
			end;
			";

		/// <summary>
		/// Reads and writes use separate connections. Each connection object is also the lock that
		/// serializes use of it and its commands, and where both are needed the read lock is taken
		/// first.
		/// </summary>
		private SqlConnection readConnection = null;
		private SqlConnection writeConnection = null;

		/// <summary>
		/// Write commands are created once per connection with placeholder parameters whose values
		/// are overwritten for each event. They are bound to writeConnection, so Connect must
		/// recreate them after a reconnect.
		/// </summary>
		private SqlCommand entryCommand = null;
		private SqlCommand sendEntryCommand = null;
		private SqlCommand receiveEntryCommand = null;
		private SqlCommand viewEntryCommand = null;
		private SqlCommand userDataEntryCommand = null;
		private SqlCommand headersEntryCommand = null;
		private SqlCommand clearCommand = null;

		private SqlCommand countCommand = null;
		/// <summary>
		/// Read commands bound to readConnection; each returns two result sets that ReadSelected
		/// consumes in order.
		/// </summary>
		private SqlCommand selectCommand = null;
		private SqlCommand selectByIDCommand = null;

		/// <summary>
		/// Counts the events passed through InsertInternal; it is reset at construction.
		/// </summary>
		private RateTracker rateTracker = null;

		#region Sql

		private static readonly DateTime SchemaLastModified = new DateTime(2009, 5, 5, 7, 0, 0, 0);

		private string CountGCTrace = "SELECT COUNT(*) FROM Prf_GCTrace";

		private const string SelectGCTrace =
@"SELECT a.RowID, a.MessageID, s.Channel, s.Sender, s.SenderProcessName, s.SendTime, s.SendTimeTicks, s.Designation, s.CorrelationRequestGuid, s.CorrelationResponseGuid, v.[View], ud.UserData, h.Headers FROM Prf_GCTrace a JOIN Prf_GCTraceSend s ON a.MessageID = s.MessageID LEFT JOIN Prf_GCViews v ON s.DestinationViewHash = v.Hash LEFT JOIN Prf_GCUserData ud ON s.UserDataHash = ud.Hash LEFT JOIN Prf_GCHeaders h ON s.HeadersHash = h.Hash WHERE a.RowID >= @Index AND a.RowID < (@Index + @Length) ORDER BY a.RowID ASC; SELECT a.RowID, a.MessageID, r.Receiver, r.ReceiverProcessName, r.ReceiveTime, r.ReceiveTimeTicks FROM Prf_GCTrace a LEFT JOIN Prf_GCTraceReceive r ON a.MessageID = r.MessageID WHERE a.RowID >= @Index AND a.RowID < (@Index + @Length) ORDER BY a.RowID ASC";

		/// <summary>
		/// Same two result sets as SelectGCTrace, filtered by MessageID instead of a RowID range.
		/// </summary>
		private const string SelectGCByIDTrace =
@"SELECT a.RowID, a.MessageID, s.Channel, s.Sender, s.SenderProcessName, s.SendTime, s.SendTimeTicks, s.Designation, s.CorrelationRequestGuid, s.CorrelationResponseGuid, v.[View], ud.UserData, h.Headers FROM Prf_GCTrace a JOIN Prf_GCTraceSend s ON a.MessageID = s.MessageID LEFT JOIN Prf_GCViews v ON s.DestinationViewHash = v.Hash LEFT JOIN Prf_GCUserData ud ON s.UserDataHash = ud.Hash LEFT JOIN Prf_GCHeaders h ON s.HeadersHash = h.Hash WHERE a.MessageID = @MessageID ORDER BY a.RowID ASC; SELECT a.RowID, a.MessageID, r.Receiver, r.ReceiverProcessName, r.ReceiveTime, r.ReceiveTimeTicks FROM Prf_GCTrace a LEFT JOIN Prf_GCTraceReceive r ON a.MessageID = r.MessageID WHERE a.MessageID = @MessageID ORDER BY a.RowID ASC";

		/// <summary>
		/// Returns the new RowID as a positive number when the message is first seen, or the
		/// existing RowID negated when it is already stored. InsertInternal relies on the sign to
		/// tell new rows from known ones; for example, a message already at RowID 5 yields -5.
		/// </summary>
		private const string InsertGCTrace = @"DECLARE @RowID INT; SELECT @RowID=RowID FROM Prf_GCTrace WHERE MessageID=@MessageID; IF ( @RowID IS NULL ) BEGIN EXECUTE @RowID = Prf_spNextGCRowID; INSERT INTO Prf_GCTrace (RowID, MessageID) VALUES (@RowID, @MessageID); SELECT @RowID; END ELSE BEGIN SELECT -@RowID; END";
		/// <summary>
		/// Only the first send row for a message is kept; later sends with the same MessageID are
		/// ignored.
		/// </summary>
		private const string InsertGCTraceSend = @"IF NOT EXISTS( SELECT 1 FROM Prf_GCTraceSend WHERE MessageID=@MessageID) BEGIN INSERT INTO Prf_GCTraceSend (MessageID, Channel, Sender, SenderProcessName, SendTime, SendTimeTicks, Designation, CorrelationRequestGuid, CorrelationResponseGuid, DestinationViewHash, UserDataHash, HeadersHash) VALUES (@MessageID, @Channel, @Sender, @SenderProcessName, @SendTime, @SendTimeTicks, @Designation, @CorrelationRequestGuid, @CorrelationResponseGuid, @DestinationViewHash, @UserDataHash, @HeadersHash); END";
		/// <summary>
		/// Receives are deduplicated per MessageID and Receiver, so one message can have one row
		/// for each receiver.
		/// </summary>
		private const string InsertGCTraceReceive = @"IF NOT EXISTS( SELECT 1 FROM Prf_GCTraceReceive WHERE MessageID=@MessageID AND Receiver=@Receiver) BEGIN INSERT INTO Prf_GCTraceReceive (MessageID, Receiver, ReceiverProcessName, ReceiveTime, ReceiveTimeTicks) VALUES (@MessageID, @Receiver, @ReceiverProcessName, @ReceiveTime, @ReceiveTimeTicks) END";
		/// <summary>
		/// Views, user data and headers are keyed by hash, so identical payloads from many messages
		/// share one row.
		/// </summary>
		private const string InsertGCView = @"IF NOT EXISTS( SELECT 1 FROM Prf_GCViews WHERE Hash=@Hash ) INSERT INTO Prf_GCViews (Hash, [View]) VALUES (@Hash, @View)";
		private const string InsertGCUserData = @"IF NOT EXISTS( SELECT 1 FROM Prf_GCUserData WHERE Hash=@Hash ) INSERT INTO Prf_GCUserData (Hash, UserData) VALUES (@Hash, @UserData)";
		private const string InsertGCHeader = @"IF NOT EXISTS( SELECT 1 FROM Prf_GCHeaders WHERE Hash=@Hash ) INSERT INTO Prf_GCHeaders (Hash, Headers) VALUES (@Hash, @Headers)";

		/// <summary>
		/// Dropping Prf_GCTrace makes SqlSchemaApplied return 0. The InitializeDatabase call that
		/// Clear makes afterwards therefore rebuilds every GC table, not just this one.
		/// </summary>
		private const string ClearGCTrace = "DROP TABLE Prf_GCTrace; UPDATE Prf_Configuration SET CurrRowID = 0 WHERE Category = 'GC'";

		private static readonly string[] SqlSchemaProcsAndFunctions = new string[] {
			@"CREATE PROC dbo.[Prf_spNextGCRowID]
			AS
			BEGIN

			DECLARE @nextRowID int
			SELECT @nextRowID = (SELECT CurrRowID FROM Prf_Configuration WHERE Category = 'GC')

			SET @nextRowID = @nextRowID + 1;

			UPDATE Prf_Configuration SET CurrRowID = @nextRowID WHERE Category = 'GC'

			RETURN (@nextRowID)
			END"};
		#endregion Sql
		#region Construction


		/// <summary>
		/// Cache is assigned only after Connect, so the UpdateCount run inside Connect sees no
		/// cache; that is why UpdateCount checks Cache for null.
		/// </summary>
		public SqlServerDataStoreGC() {
			rateTracker = new RateTracker( typeof( SqlServerDataStoreGC ) );
			rateTracker.Reset();

			Connect();

			Cache = new ProfilerDataStoreCache( this );
		}

		#endregion Construction
		#region Connection Management

		public SqlConnection ReadConnection {
			get { return readConnection; }
		}

		public SqlConnection WriteConnection {
			get { return writeConnection; }
		}

		/// <summary>
		/// Disposes any previous connections and their commands, then opens fresh read and write
		/// connections. It prepares commands before schema setup, then syncs the counter. The final
		/// read of CurrRowID sets the count after UpdateCount has aligned it with the largest
		/// RowID, so both agree.
		/// </summary>
		private void Connect() {
			if( readConnection != null ) {
				lock( readConnection ) {
					DestroyReadCommands();
					readConnection.Dispose();
				}
			}

			if( writeConnection != null ) {
				lock( writeConnection ) {
					DestroyWriteCommands();
					writeConnection.Dispose();
				}
			}

			// A null connection from ConnectionSupport is turned into an exception, which lets
			// callers such as Insert trace it and retry.
			SqlConnection rc = ConnectionSupport.CreateConnection();
			if( rc == null ) {
				throw new Exception( "Database unavailable." );
			}
			lock( rc ) {
				readConnection = rc;
				if( readConnection.State != ConnectionState.Open ) {
					readConnection.Open();
				}

				SqlConnection wc = ConnectionSupport.CreateConnection();
				if( wc == null ) {
					throw new Exception( "Database unavailable." );
				}
				lock( wc ) {
					writeConnection = wc;
					if( writeConnection.State != ConnectionState.Open ) {
						writeConnection.Open();
					}

					// Creating a command needs only the connection object, so commands can be
					// prepared before the schema exists.
					CreateReadCommands();
					CreateWriteCommands();

					InitializeDatabase();
					UpdateCount();
				}
			}

			lock( readConnection ) {
				using( SqlCommand cmd = readConnection.CreateCommand() ) {
					cmd.CommandText = "SELECT CurrRowID FROM Prf_Configuration WHERE Category='GC'";
					SetCount( Convert.ToInt64( cmd.ExecuteScalar() ) );
				}
			}
		}

		/// <summary>
		/// Checks the schema on the read connection and rebuilds it on the write connection only
		/// when SqlSchemaApplied returns 0. Both locks are taken read first, matching Clear. A
		/// rebuild drops all GC tables, so a single missing table or a missing procedure wipes
		/// whatever trace data remained.
		/// </summary>
		private void InitializeDatabase() {
			lock( readConnection ) {
				lock( writeConnection ) {
					using( SqlCommand cmd = readConnection.CreateCommand() ) {
						cmd.CommandText = SqlSchemaApplied;
						int bit = Convert.ToInt32( cmd.ExecuteScalar() );
						if( bit == 1 ) {
							return;
						}

						try {
							if( EnsureLatestSchema( writeConnection ) ) {
								return;
							}
						}
						catch {
						}
					}

					using( SqlCommand cmd = writeConnection.CreateCommand() ) {
						cmd.CommandText = SqlSchema;
						cmd.ExecuteNonQuery();
					}

					// Each procedure runs as its own batch, after the tables it uses have been
					// created.
					foreach( string line in SqlSchemaProcsAndFunctions ) {
						using( SqlCommand cmd = writeConnection.CreateCommand() ) {
							cmd.CommandText = line;
							cmd.ExecuteNonQuery();
						}
					}
				}
			}
		}

		private bool EnsureLatestSchema( SqlConnection writeConnection ) {
			return false;
		}

		#endregion Connection Management

		#region Data Store Members

		/// <summary>
		/// Runs the clear batch in a transaction, then zeroes the count and empties the cache, but
		/// only after the commit. It then rebuilds the schema and resyncs the count from the now
		/// empty table. A failure before commit rolls back and propagates, which skips the count
		/// reset, the cache clear and the rebuild.
		/// </summary>
		public sealed override void Clear() {
			SqlTransaction transaction;

			lock( Cache.SyncRoot ) {	// We lock the cache so that it doesn't see confused results on the count...
				lock( readConnection )
				lock( writeConnection ) {
					transaction = null;
					try {
						transaction = writeConnection.BeginTransaction( IsolationLevel.ReadCommitted );
						clearCommand.Transaction = transaction;
						clearCommand.ExecuteNonQuery();
						transaction.Commit();
						transaction = null;

						SetCount( 0 );

						Cache.ClearCache();
					}
					finally {
						if( transaction != null ) {
							transaction.Rollback();
						}
					}

					InitializeDatabase();
					UpdateCount();
				}
			}
		}

		/// <summary>
		/// Tries up to three times; each attempt reconnects first when the write connection is
		/// closed, then runs InsertInternal. Failures on the first two attempts are traced and
		/// retried, and a failure on the third is rethrown. Each InsertInternal call is one
		/// transaction that rolls back on error, so a retry repeats the whole batch from a clean
		/// state.
		/// </summary>
		public sealed override void Insert( ICollection data ) {
			for( int i = 0; i < 3; i++ ) {
				if( writeConnection.State == ConnectionState.Closed ) {
					try {
						Connect();
					}
					catch( Exception e ) {
						Trace.WriteLine( e.ToString() );
						if( i >= 2 ) {
							throw; // out of retries, then give up...
						}
					}
				}

				if( writeConnection.State != ConnectionState.Closed ) {
					try {
						InsertInternal( data );
					}
					catch( Exception e ) {
						Trace.WriteLine( e.ToString() );
						if( i >= 2 ) {
							throw; // out of retries, then give up...
						}
						continue;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Parameters are registered by name here and receive their values per event in
		/// InsertInternal.
		/// </summary>
		private void CreateWriteCommands() {
			entryCommand = writeConnection.CreateCommand();
			entryCommand.CommandText = InsertGCTrace;

			entryCommand.Parameters.AddWithValue( "@MessageID", null );

			sendEntryCommand = writeConnection.CreateCommand();
			sendEntryCommand.CommandText = InsertGCTraceSend;

			sendEntryCommand.Parameters.AddWithValue( "@MessageID", null );
			sendEntryCommand.Parameters.AddWithValue( "@Channel", null );
			sendEntryCommand.Parameters.AddWithValue( "@Sender", null );
			sendEntryCommand.Parameters.AddWithValue( "@SenderProcessName", null );
			sendEntryCommand.Parameters.AddWithValue( "@SendTime", null );
			sendEntryCommand.Parameters.AddWithValue( "@SendTimeTicks", null );
			sendEntryCommand.Parameters.AddWithValue( "@Designation", null );
			sendEntryCommand.Parameters.AddWithValue( "@CorrelationRequestGuid", null );
			sendEntryCommand.Parameters.AddWithValue( "@CorrelationResponseGuid", null );
			sendEntryCommand.Parameters.AddWithValue( "@DestinationViewHash", null );
			sendEntryCommand.Parameters.AddWithValue( "@UserDataHash", null );
			sendEntryCommand.Parameters.AddWithValue( "@HeadersHash", null );

			receiveEntryCommand = writeConnection.CreateCommand();
			receiveEntryCommand.CommandText = InsertGCTraceReceive;

			receiveEntryCommand.Parameters.AddWithValue( "@MessageID", null );
			receiveEntryCommand.Parameters.AddWithValue( "@Receiver", null );
			receiveEntryCommand.Parameters.AddWithValue( "@ReceiverProcessName", null );
			receiveEntryCommand.Parameters.AddWithValue( "@ReceiveTime", null );
			receiveEntryCommand.Parameters.AddWithValue( "@ReceiveTimeTicks", null );

			viewEntryCommand = writeConnection.CreateCommand();
			viewEntryCommand.CommandText = InsertGCView;

			viewEntryCommand.Parameters.AddWithValue( "@Hash", null );
			viewEntryCommand.Parameters.AddWithValue( "@View", null );

			userDataEntryCommand = writeConnection.CreateCommand();
			userDataEntryCommand.CommandText = InsertGCUserData;

			userDataEntryCommand.Parameters.AddWithValue( "@Hash", null );
			userDataEntryCommand.Parameters.AddWithValue( "@UserData", null );

			headersEntryCommand = writeConnection.CreateCommand();
			headersEntryCommand.CommandText = InsertGCHeader;

			headersEntryCommand.Parameters.AddWithValue( "@Hash", null );
			headersEntryCommand.Parameters.AddWithValue( "@Headers", null );

			clearCommand = writeConnection.CreateCommand();
			clearCommand.CommandText = ClearGCTrace;
		}

		/// <summary>
		/// The range query takes a one-based start RowID and a length; the by-ID query takes a
		/// MessageID.
		/// </summary>
		private void CreateReadCommands() {
			countCommand = readConnection.CreateCommand();
			countCommand.CommandText = CountGCTrace;

			selectCommand = readConnection.CreateCommand();
			selectCommand.CommandText = SelectGCTrace;

			selectCommand.Parameters.AddWithValue( "@Index", null );
			selectCommand.Parameters.AddWithValue( "@Length", null );

			selectByIDCommand = readConnection.CreateCommand();
			selectByIDCommand.CommandText = SelectGCByIDTrace;

			selectByIDCommand.Parameters.AddWithValue( "@MessageID", null );
		}

		private void DestroyWriteCommands() {
			entryCommand.Dispose();
			sendEntryCommand.Dispose();
			receiveEntryCommand.Dispose();
			viewEntryCommand.Dispose();
			userDataEntryCommand.Dispose();
			headersEntryCommand.Dispose();
			clearCommand.Dispose();
		}

		private void DestroyReadCommands() {
			countCommand.Dispose();
			selectCommand.Dispose();
		}

		internal RateTracker RateTracker {
			get { return rateTracker; }
		}

		private string EscapeSemicolon( string s ) {
			if( string.IsNullOrEmpty( s ) ) {
				return s;
			}

			StringBuilder sb = new StringBuilder();
			for( int i = 0; i < s.Length; i++ ) {
				char ch = s[i];
				if( ch == '\\' ) {
					sb.Append( "\\\\" );
				}
				else if( ch == ';' ) {
					sb.Append( "\\;" );
				}
				else {
					sb.Append( ch );
				}
			}

			return sb.ToString();
		}

		private string UnescapeSemicolon( string s ) {
			if( string.IsNullOrEmpty( s ) ) {
				return s;
			}

			StringBuilder sb = new StringBuilder();
			for( int i = 0; i < s.Length; i++ ) {
				char ch = s[i];
				if( ch == '\\' && i < ( s.Length - 1 ) ) {
					ch = s[++i];
					sb.Append( ch );
				}
				else {
					sb.Append( ch );
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Rebuilds a dictionary from a CombineList string whose items alternate key and value.
		/// Items are paired from the start; with an odd item count the last item is dropped, and a
		/// repeated key keeps its last value. For example, a;1;b;2 gives a→1 and b→2.
		/// </summary>
		internal static IDictionary<string, string> SplitDictionary( string dictionary ) {
			Dictionary<string, string> rs = new Dictionary<string, string>();

			string[] split = SplitList( dictionary );
			for( int i = 0; i < split.Length - 1; i += 2 ) {
				rs[split[i]] = split[i + 1];
			}

			return rs;
		}

		/// <summary>
		/// Flattens the pairs into alternating key and value items and encodes them with
		/// CombineList, so SplitDictionary can reverse the result. An empty dictionary yields an
		/// empty string, which InsertInternal stores as a null headers hash.
		/// </summary>
		internal static string CombineDictionary( IDictionary<string, string> dictionary ) {
			int count = 0;

			string[] list = new string[dictionary.Count * 2];
			foreach( KeyValuePair<string, string> pair in dictionary ) {
				list[count++] = pair.Key;
				list[count++] = pair.Value;
			}

			return CombineList( list );
		}

		/// <summary>
		/// Decodes CombineList output: a backslash makes the next character literal, and an
		/// unescaped semicolon ends an item. For example, a\;b;c decodes to "a;b" and "c". A
		/// backslash as the final character is kept as is. Null or empty input gives an empty
		/// array.
		/// </summary>
		internal static string[] SplitList( string list ) {
			if( string.IsNullOrEmpty( list ) ) {
				return new string[0];
			}

			List<string> alist = new List<string>();
			StringBuilder sb = new StringBuilder();

			for( int i = 0; i < list.Length; i++ ) {
				char ch = list[i];
				if( ch == '\\' && i < ( list.Length - 1 ) ) {
					ch = list[++i];
					sb.Append( ch );
				}
				else if( ch == ';' ) {
					alist.Add( sb.ToString() );
					sb.Length = 0;
				}
				else {
					sb.Append( ch );
				}
			}

			if( sb.Length > 0 ) {
				alist.Add( sb.ToString() );
			}

			return alist.ToArray();
		}

		/// <summary>
		/// Joins items with semicolons, escaping each backslash as two backslashes and each
		/// semicolon as backslash-semicolon, so SplitList can split unambiguously. For example, the
		/// items "a;b" and "c" become a\;b;c. Null or empty input gives an empty string.
		/// </summary>
		internal static string CombineList( string[] list ) {
			if( list == null || list.Length == 0 ) {
				return string.Empty;
			}

			StringBuilder sb = new StringBuilder();
			foreach( string str in list ) {
				if( sb.Length > 0 ) {
					sb.Append( ';' );
				}

				if( !string.IsNullOrEmpty( str ) ) {
					for( int i = 0; i < str.Length; i++ ) {
						char ch = str[i];
						if( ch == '\\' ) {
							sb.Append( "\\\\" );
						}
						else if( ch == ';' ) {
							sb.Append( "\\;" );
						}
						else {
							sb.Append( ch );
						}
					}
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Flattens combined events into their send and receive parts, then writes them all in one
		/// write transaction. Every event first runs entryCommand to get or create its message's
		/// RowID. A positive id means a new row and raises the count; a negative id marks an
		/// existing row whose cached copy must be invalidated. Cache invalidation and rate
		/// notification run only after the commit succeeds, because an exception skips them.
		/// </summary>
		protected virtual void InsertInternal( ICollection data ) {
			if( data.Count == 0 ) {
				return;
			}

			List<GCProfilerData> l = new List<GCProfilerData>();
			foreach( GCProfilerData ipd in data ) {
				// A combined event contributes its send event, if any, and each of its receive
				// events; any other item is passed through unchanged.
				if( ipd is CombinedGCProfilingEvent ) {
					CombinedGCProfilingEvent cpd = (CombinedGCProfilingEvent) ipd;

					if( cpd.SendEvent != null ) {
						l.Add( cpd.SendEvent );
					}

					if( cpd.ReceiveEvents != null && cpd.ReceiveEvents.Count > 0 ) {
						foreach( ReceiveEvent rd in cpd.ReceiveEvents ) {
							l.Add( rd );
						}
					}
				}
				else {
					l.Add( ipd );
				}
			}

			List<int> invalidCacheIndices = new List<int>();
			lock( writeConnection ) {
				int rowAffectedCount = 0;

				// The count is read once under the write lock, and new rows are added to it after
				// commit. For example, a count of 10 with three new messages and one known message
				// becomes 13.
				int previousCount = (int) Count;

				SqlTransaction transaction = null;
				try {
					transaction = writeConnection.BeginTransaction( IsolationLevel.ReadCommitted );

					// Enlist commands into transaction...
					entryCommand.Transaction = transaction;
					sendEntryCommand.Transaction = transaction;
					receiveEntryCommand.Transaction = transaction;
					viewEntryCommand.Transaction = transaction;
					userDataEntryCommand.Transaction = transaction;
					headersEntryCommand.Transaction = transaction;


					// A send and a receive for the same new message in one batch produce a
					// positive id and then a negative one. That row is therefore counted once and
					// also invalidated in the cache.
					foreach( GCProfilerData data2 in l ) {
						int id = 0;
						if( data2 is SendEvent ) {
							SendEvent send = (SendEvent) data2;

							entryCommand.Parameters["@MessageID"].Value = send.MessageID;
							id = Convert.ToInt32( entryCommand.ExecuteScalar() );

							string sendDestination = CombineList( send.Destination );
							string sendHeaders = CombineDictionary( send.Headers );

							// An empty destination list, null user data or empty headers store a
							// null hash and skip the matching payload table; the LEFT JOINs in the
							// selects then read those parts back as null.
							object destinationHash = string.IsNullOrEmpty( sendDestination ) ? DBNull.Value : (object) GetHash( sendDestination );
							object userDataHash = ( send.UserData == null ) ? DBNull.Value : (object) GetHash( send.UserData );
							object headersHash = string.IsNullOrEmpty( sendHeaders ) ? DBNull.Value : (object) GetHash( sendHeaders );
							
							// Save SEND event

							sendEntryCommand.Parameters["@MessageID"].Value = send.MessageID;
							sendEntryCommand.Parameters["@Channel"].Value = send.Channel;
							sendEntryCommand.Parameters["@Sender"].Value = send.Sender;
							sendEntryCommand.Parameters["@SenderProcessName"].Value = send.SenderProcessName;
							sendEntryCommand.Parameters["@SendTime"].Value = send.SendTime;
							// Ticks are stored next to the datetime because SQL Server datetime
							// rounds to about 3 ms; ReadSelected rebuilds the time from the ticks
							// column.
							sendEntryCommand.Parameters["@SendTimeTicks"].Value = send.SendTime.Ticks;
							sendEntryCommand.Parameters["@Designation"].Value = send.Designation;
							sendEntryCommand.Parameters["@CorrelationRequestGuid"].Value = send.CorrelationRequestGuid;
							sendEntryCommand.Parameters["@CorrelationResponseGuid"].Value = send.CorrelationResponseGuid;
							sendEntryCommand.Parameters["@DestinationViewHash"].Value = destinationHash;
							sendEntryCommand.Parameters["@UserDataHash"].Value = userDataHash;
							sendEntryCommand.Parameters["@HeadersHash"].Value = headersHash;

							sendEntryCommand.ExecuteNonQuery();

							// Save the ViewRef and Views

							if( destinationHash != DBNull.Value ) {
								viewEntryCommand.Parameters["@Hash"].Value = destinationHash;
								viewEntryCommand.Parameters["@View"].Value = sendDestination;

								viewEntryCommand.ExecuteNonQuery();
							}

							// Save the UserData

							if( userDataHash != DBNull.Value ) {
								userDataEntryCommand.Parameters["@Hash"].Value = userDataHash;
								userDataEntryCommand.Parameters["@UserData"].Value = send.UserData;

								userDataEntryCommand.ExecuteNonQuery();
							}

							// Save the Headers

							if( headersHash != DBNull.Value ) {
								headersEntryCommand.Parameters["@Hash"].Value = headersHash;
								headersEntryCommand.Parameters["@Headers"].Value = sendHeaders;

								headersEntryCommand.ExecuteNonQuery();
							}
						}
						else if( data2 is ReceiveEvent ) {
							ReceiveEvent receive = (ReceiveEvent) data2;

							entryCommand.Parameters["@MessageID"].Value = receive.MessageID;
							id = Convert.ToInt32( entryCommand.ExecuteScalar() );

							// Save Receive event

							receiveEntryCommand.Parameters["@MessageID"].Value = receive.MessageID;
							receiveEntryCommand.Parameters["@Receiver"].Value = receive.Receiver;
							receiveEntryCommand.Parameters["@ReceiverProcessName"].Value = receive.ReceiverProcessName;
							receiveEntryCommand.Parameters["@ReceiveTime"].Value = receive.ReceiveTime;
							receiveEntryCommand.Parameters["@ReceiveTimeTicks"].Value = receive.ReceiveTime.Ticks;

							receiveEntryCommand.ExecuteNonQuery();
						}

						// Ids are one-based RowIDs and the cache is zero-based, hence the index -
						// 1 when invalidating below; a returned -5 invalidates cache slot 4.
						if( id > 0 ) {
							rowAffectedCount++;
						}
						else {
							invalidCacheIndices.Add( -id );
						}
					}

					transaction.Commit();
					transaction = null;

					if( rowAffectedCount > 0 ) {
						SetCount( previousCount + rowAffectedCount );
					}
				}
				finally {
					if( transaction != null ) {
						transaction.Rollback();
					}
				}
			}

			// Runs outside the write lock and only after a successful commit, so a failed batch
			// never invalidates cache entries.
			foreach( int index in invalidCacheIndices ) {
				Cache.Invalidate( index - 1 );
			}

			// Counts flattened events, so a combined event with one send and two receives adds 3.
			rateTracker.Notify( l.Count );
		}

		/// <summary>
		/// Sets the stored row counter to the largest RowID present, or to 0 for an empty table,
		/// and uses that value as the count. The next procedure call then continues after the last
		/// row; for example, with RowIDs 1 through 7 present, CurrRowID and the count both become
		/// 7. The cache, when one exists, is cleared so reads go back to the database.
		/// </summary>
		internal void UpdateCount() {
			lock( writeConnection ) {
				SqlTransaction transaction = null;

				long count;
				try {
					transaction = writeConnection.BeginTransaction( IsolationLevel.ReadCommitted );

					using( SqlCommand cmd = writeConnection.CreateCommand() ) {
						cmd.Transaction = transaction;
						cmd.CommandText = "declare @count int; set @count=(select max(RowID) from dbo.Prf_GCTrace); UPDATE dbo.Prf_Configuration SET CurrRowID=case when @count is null then 0 else @count end WHERE Category='GC'; select case when @count is null then 0 else @count end";
						count = Convert.ToInt64( cmd.ExecuteScalar() );
					}

					transaction.Commit();
					transaction = null;

					SetCount( count );

					if( Cache != null ) {
						Cache.ClearCache();
					}
				}
				finally {
					if( transaction != null ) {
						transaction.Rollback();
					}
				}
			}
		}

		/// <summary>
		/// Looks up one message on the read connection under read-uncommitted isolation, so rows
		/// from inserts not yet committed can be seen. MessageID is unique in Prf_GCTrace, so at
		/// most one record comes back. Because the receive query starts from Prf_GCTrace, a message
		/// with no send row still returns a record; null means the message is not stored at all.
		/// </summary>
		public override GCProfilerData Retrieve( Guid messageID ) {
			GCProfilerData[] traces;

			lock( readConnection ) {
				SqlTransaction transaction = null;
				try {
					transaction = readConnection.BeginTransaction( IsolationLevel.ReadUncommitted );
					selectByIDCommand.Transaction = transaction;
					selectByIDCommand.Parameters["@MessageID"].Value = messageID;

					using( SqlDataReader reader = selectByIDCommand.ExecuteReader() ) {
						traces = ReadSelected( reader );
					}

					transaction.Commit();
					transaction = null;
				}
				finally {
					if( transaction != null ) {
						transaction.Rollback();
					}
				}
			}

			if( traces.Length > 0 ) {
				return traces[0];
			}

			return null;
		}

		/// <summary>
		/// Uses the same three-attempt pattern as Insert, reconnecting when the read connection is
		/// closed; a query failure on the third attempt is rethrown.
		/// </summary>
		protected override GCProfilerData[] RetrieveRangeNoCache( int index, int length ) {
			for( int i = 0; i < 3; i++ ) {
				if( readConnection.State == ConnectionState.Closed ) {
					try {
						Connect();
					}
					catch( Exception e ) {
						Trace.WriteLine( e.ToString() );
					}
				}

				if( readConnection.State != ConnectionState.Closed ) {
					try {
						return RetrieveRangeNoCacheInternal( index, length );
					}
					catch( Exception e ) {
						Trace.WriteLine( e.ToString() );
						if( i >= 2 ) {
							throw; // out of retries, then give up...
						}
						continue;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Merges the two result sets by RowID into a sorted dictionary, so the output is ordered
		/// by RowID. The first set has one row per message that has a send row, since it uses an
		/// inner join. The second set has a row for every message in range, with null receiver
		/// columns when there are no receives. A receive-only message therefore gets a record with
		/// no SendEvent, and a message with a send but no receives gets an empty ReceiveEvents
		/// list.
		/// </summary>
		private GCProfilerData[] ReadSelected( SqlDataReader reader ) {
			SortedDictionary<int, CombinedGCProfilingEvent> traces = new SortedDictionary<int, CombinedGCProfilingEvent>();

			while( reader.Read() ) {
				int rowID = reader.GetInt32( 0 );

				SendEvent ipd = new SendEvent();
				ipd.MessageID = reader.GetGuid( 1 );
				ipd.Channel = reader.GetString( 2 );
				ipd.Sender = reader.GetString( 3 );
				ipd.SenderProcessName = reader.GetString( 4 );
				// Built from SendTimeTicks rather than SendTime to keep the full precision that
				// InsertInternal stored.
				ipd.SendTime = new DateTime( reader.GetInt64( 6 ) );
				ipd.Designation = reader.GetString( 7 );
				ipd.CorrelationRequestGuid = reader.GetGuid( 8 );
				ipd.CorrelationResponseGuid = reader.GetGuid( 9 );

				// Null payload columns mean nothing was stored for that part; present ones are
				// decoded with SplitList and SplitDictionary.
				ipd.Destination = ( reader.IsDBNull( 10 ) ) ? null : SplitList( reader.GetString( 10 ) );
				ipd.UserData = ( reader.IsDBNull( 11 ) ) ? null : reader.GetSqlBinary( 11 ).Value;
				ipd.Headers = ( reader.IsDBNull( 12 ) ) ? null : SplitDictionary( reader.GetString( 12 ) );

				CombinedGCProfilingEvent cgpd = new CombinedGCProfilingEvent();
				cgpd.MessageID = ipd.MessageID;
				cgpd.SendEvent = ipd;

				traces[rowID] = cgpd;
			}

			// Moves to the receive result set, which must stay second in the command text.
			reader.NextResult();

			while( reader.Read() ) {
				int rowID = reader.GetInt32( 0 );
				Guid guid = reader.GetGuid( 1 );

				CombinedGCProfilingEvent cgpd;
				if( !traces.TryGetValue( rowID, out cgpd ) ) {
					cgpd = new CombinedGCProfilingEvent();
					cgpd.MessageID = guid;

					traces[rowID] = cgpd;
				}

				if( cgpd.ReceiveEvents == null ) {
					cgpd.ReceiveEvents = new List<ReceiveEvent>();
				}

				// A null Receiver comes from the LEFT JOIN finding no receive row, so no event is
				// added for it.
				if( !reader.IsDBNull( 2 ) ) {
					ReceiveEvent ipd = new ReceiveEvent();
					ipd.MessageID = guid;
					ipd.Receiver = reader.GetString( 2 );
					ipd.ReceiverProcessName = reader.GetString( 3 );
					ipd.ReceiveTime = new DateTime( reader.GetInt64( 5 ) );

					cgpd.ReceiveEvents.Add( ipd );
				}
			}

			int c = 0;
			GCProfilerData[] items = new GCProfilerData[traces.Count];
			foreach( CombinedGCProfilingEvent cgpd in traces.Values ) {
				items[c++] = cgpd;
			}

			return items;
		}

		/// <summary>
		/// Cache indices are zero-based and RowIDs one-based, so index 0 with length 10 selects
		/// RowIDs 1 through 10. The query runs under read-uncommitted isolation on the read
		/// connection.
		/// </summary>
		private GCProfilerData[] RetrieveRangeNoCacheInternal( int index, int length ) {
			GCProfilerData[] traces;

			lock( readConnection ) {
				SqlTransaction transaction = null;
				try {
					transaction = readConnection.BeginTransaction( IsolationLevel.ReadUncommitted );
					selectCommand.Transaction = transaction;
					selectCommand.Parameters["@Index"].Value = index + 1;
					selectCommand.Parameters["@Length"].Value = length;

					using( SqlDataReader reader = selectCommand.ExecuteReader() ) {
						traces = ReadSelected( reader );
					}

					transaction.Commit();
					transaction = null;
				}
				finally {
					if( transaction != null ) {
						transaction.Rollback();
					}
				}
			}

			return traces;
		}

		/// <summary>
		/// Disposes the base first, then each connection that is not already closed, under that
		/// connection's own lock. Errors from disposing the connections are swallowed, so Dispose
		/// does not throw for them.
		/// </summary>
		public override void Dispose() {
			try {
				base.Dispose();
			}
			finally {
				try {
					if( readConnection != null ) {
						if( readConnection.State != ConnectionState.Closed ) {
							lock( readConnection ) {
								readConnection.Dispose();
							}
						}
					}

					if( writeConnection != null ) {
						if( writeConnection.State != ConnectionState.Closed ) {
							lock( writeConnection ) {
								writeConnection.Dispose();
							}
						}
					}
				}
				catch {
				}
			}
		}

		#endregion Data Store Members
		#region Sql Server Static Methods

		/// <summary>
		/// Caches the availability probe: 0 means not yet tested, 1 reachable and 2 unreachable.
		/// The first read opens and disposes one connection. Any exception, including one from a
		/// null connection returned by ConnectionSupport, records 2, and later reads return the
		/// cached result without probing again.
		/// </summary>
		private static int sqlServerAvailableState = 0;
		public static bool SqlServerAvailable {
			get {
				if( sqlServerAvailableState == 0 ) {
					try {
						using( SqlConnection connection = ConnectionSupport.CreateConnection() ) {
							if( connection.State != ConnectionState.Open ) {
								connection.Open();
							}
							sqlServerAvailableState = 1;
						}
					}
					catch {
						sqlServerAvailableState = 2;
					}
				}
				return sqlServerAvailableState == 1;
			}
		}
		#endregion Sql Server Static Methods
	}
}
