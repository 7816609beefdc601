/*
 * Runs the standard and ad-hoc reports against Firebird code and SQL stores filled with a small
 * known data set, and checks their tables, their HTML rendering and their drill-downs.
 * ReportStoresFixture builds both stores once per test class in a temporary folder, inserts three
 * calls and three statements, and hands out the stores' read connections under the names reports
 * ask for. Run drives a report through BeginRun, IsComplete polling, EndRun and GetError, in that
 * order; RenderHtml and Row then read the result. The last test checks that failed runs give their
 * errors and leave the connection usable.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.Reporting;
using Brareza.Profiling.SQLProfiling;
using Xunit;

namespace Brareza.Tests
{
	// The Firebird stores open their files in the current folder: nothing else runs meanwhile.
	[CollectionDefinition( "Report stores", DisableParallelization = true )]
	public class ReportStoresCollection
	{
	}

	/// <summary>
	/// Both Firebird stores in a temporary folder, filled through their Insert: three calls of two
	/// methods, and three SQL statements of which one failed.
	/// </summary>
	public class ReportStoresFixture : IDisposable
	{
		public readonly string Folder = Path.Combine( Path.GetTempPath(), "ReportTests-" + Guid.NewGuid().ToString( "N" ) );
		public readonly FbDataStoreCode CodeStore;
		public readonly FbDataStoreSql SqlStore;

		public ReportStoresFixture()
		{
			Directory.CreateDirectory( Folder );
			string previous = Environment.CurrentDirectory;
			// The current folder points at the temporary folder only while the stores are built,
			// and finally restores it even if a constructor throws.
			Environment.CurrentDirectory = Folder;
			try
			{
				CodeStore = new FbDataStoreCode();
				SqlStore = new FbDataStoreSql();
			}
			finally
			{
				Environment.CurrentDirectory = previous;
			}

			DateTime t = new DateTime( 2020, 1, 1, 10, 0, 0 );
			ArrayList code = new ArrayList();
			// Checkout runs twice, at 10 and 30 ms, and Reserve once at 60 ms: 100 ms in all, from
			// which the totals, averages and shares checked below follow.
			AddCall( code, "Shop.Cart.Checkout", "Web", t, 10 );
			AddCall( code, "Shop.Cart.Checkout", "Web", t.AddSeconds( 1 ), 30 );
			AddCall( code, "Shop.Stock.Reserve", "Data", t.AddSeconds( 2 ), 60 );
			CodeStore.Insert( code );

			ArrayList sql = new ArrayList();
			// Durations of 5, 7 and 8 make 20 ms over three statements; the second one carries the
			// only error, and the first two name the Orders database.
			sql.Add( new CombinedSqlProfilingEvent( Guid.NewGuid(), "SELECT 1", "SELECT 1", 30, "at Shop", t, "shop", 1, new Guid[ 0 ], 5, "", "", "Orders" ) );
			sql.Add( new CombinedSqlProfilingEvent( Guid.NewGuid(), "SELECT x", "SELECT x", 30, "at Shop", t.AddSeconds( 1 ), "shop", 1, new Guid[ 0 ], 7, "Invalid column name 'x'.", "", "Orders" ) );
			sql.Add( new CombinedSqlProfilingEvent( Guid.NewGuid(), "SELECT 2", "SELECT 2", 30, "at Stock", t.AddSeconds( 2 ), "stock", 2, new Guid[ 0 ], 8, "", "", "Stock" ) );
			SqlStore.Insert( sql );
		}

		private static void AddCall( ArrayList events, string method, string category, DateTime start, double duration )
		{
			// Each call goes in as a start record and a stop record with the same ID, which the
			// store merges into one row.
			Guid id = Guid.NewGuid();
			StartProfilingEvent begin = new StartProfilingEvent();
			begin.ProfilerId = id;
			begin.MethodName = method;
			begin.Category = category;
			begin.Subcategory = "";
			begin.StackTrace = "at " + method;
			begin.AppDomainName = "shop.exe";
			begin.ThreadID = 1;
			begin.UserName = "user";
			begin.ProcessName = "shop";
			begin.StartDate = start;
			begin.FunctionParameters = new FunctionParameter[ 0 ];
			events.Add( begin );

			StopProfilingEvent end = new StopProfilingEvent();
			end.ProfilerId = id;
			end.Duration = duration;
			end.FunctionParameters = new FunctionParameter[ 0 ];
			events.Add( end );
		}

		public Hashtable Connections()
		{
			Hashtable connections = new Hashtable();
			// The keys are the connection names that reports use; a report whose name is missing
			// here fails with a missing connection error, as the last test shows.
			connections[ "SQL" ] = SqlStore.ReadConnection;
			connections[ "Code" ] = CodeStore.ReadConnection;
			return connections;
		}

		public void Dispose()
		{
			// The connections are closed after the stores are disposed, and a folder that cannot
			// be deleted does not fail the run.
			CodeStore.Dispose();
			SqlStore.Dispose();
			CodeStore.ReadConnection.Close();
			CodeStore.WriteConnection.Close();
			SqlStore.ReadConnection.Close();
			SqlStore.WriteConnection.Close();
			try
			{
				Directory.Delete( Folder, true );
			}
			catch
			{
			}
		}
	}

	[Collection( "Report stores" )]
	public class ReportTests : IClassFixture<ReportStoresFixture>
	{
		private readonly ReportStoresFixture stores;

		public ReportTests( ReportStoresFixture stores )
		{
			this.stores = stores;
		}

		/// <summary>Runs a report as ReportsModule.RunReportBatch does, with a bounded wait.</summary>
		private static DataSet Run( IReport report, IDictionary connections, IDictionary properties, out Exception error )
		{
			DataSetResultsWriter writer = new DataSetResultsWriter( report.Name );
			int lastPercent = -1;
			// The progress callback keeps only the last percent reported, which is checked once a
			// run succeeds.
			ReportHandle handle = report.BeginRun( writer, connections, properties, delegate( ReportHandle h, string status, int percent ) { lastPercent = percent; } );
			// Up to 300 polls, 100 ms apart, bound the wait at about 30 seconds.
			for ( int i = 0; i < 300 && !report.IsComplete( handle ); i++ )
			{
				Thread.Sleep( 100 );
			}
			Assert.True( report.IsComplete( handle ) );
			// EndRun is called before the error is read, and the writer's DataSet is returned even
			// when the run failed.
			report.EndRun( handle );
			error = report.GetError( handle );
			if ( error == null )
			{
				Assert.Equal( 100, lastPercent );
			}
			return writer.DataSet;
		}

		private static string RenderHtml( DataSet dataSet, string file )
		{
			// The UTF-8 encoding writes no byte order mark; the XML writer is flushed before the
			// using block closes the stream, and the file is then read back whole.
			using ( StreamWriter streamWriter = new StreamWriter( file, false, new UTF8Encoding( false, false ) ) )
			{
				XmlTextWriter writer = new XmlTextWriter( streamWriter );
				new HtmlRenderer().Render( dataSet, writer );
				writer.Flush();
			}
			return File.ReadAllText( file );
		}

		private static DataRow Row( DataTable table, string column, object value )
		{
			foreach ( DataRow row in table.Rows )
			{
				// object.Equals compares the boxed cell value, so the value's type must match the
				// column's; finding no match throws with the column and table named.
				if ( Equals( row[ column ], value ) )
				{
					return row;
				}
			}
			throw new Exception( "No row with " + column + " = " + value + " in " + table.TableName );
		}

		private static ReportsModule StandardReports()
		{
			ReportsModule reports = new ReportsModule();
			// Each call builds and initializes a new module before its reports are looked up.
			reports.Initialize();
			return reports;
		}

		[Fact]
		public void StandardReportsRunOverTheStoresAndRenderToHtml()
		{
			// The paths of the command line and the menu.
			ReportsModule reports = StandardReports();
			IReport performance = reports.GetReport( @"$\Standard\Code\Performance Report" );
			IReport summary = reports.GetReport( @"$\Standard\Executive Summary Report" );
			Assert.NotNull( performance );
			Assert.NotNull( summary );
			Assert.Same( performance, reports.PerformanceReport );
			Assert.Same( summary, reports.ExecutiveSummaryReport );

			Exception error;
			DataSet result = Run( performance, stores.Connections(), new Hashtable(), out error );
			Assert.Null( error );
			DataTable methods = result.Tables[ "Method Performance" ];
			Assert.Equal( 2, methods.Rows.Count );
			DataRow checkout = Row( methods, "Method", "Shop.Cart.Checkout" );
			// Checkout's two calls of 10 and 30 ms give a total of 40, an average of 20 and a
			// longest of 30.
			Assert.Equal( 2L, Convert.ToInt64( checkout[ "Calls" ] ) );
			Assert.Equal( 40.0, checkout[ "Total Duration (ms)" ] );
			Assert.Equal( 20.0, checkout[ "Average Duration (ms)" ] );
			Assert.Equal( 30.0, checkout[ "Longest Duration (ms)" ] );
			string html = RenderHtml( result, Path.Combine( stores.Folder, "performance.htm" ) );
			Assert.Contains( "Shop.Stock.Reserve", html );
			// Totals are rendered with two decimals, and the drill-down link holds the target
			// report's path URL-encoded, with the backslash and the space escaped.
			Assert.Contains( "<TD>40.00</TD>", html );
			Assert.Contains( "profiler://drilldown?r=Code%5cMethod+Calls", html );

			result = Run( summary, stores.Connections(), new Hashtable(), out error );
			Assert.Null( error );
			DataRow total = result.Tables[ "Summary" ].Rows[ 0 ];
			Assert.Equal( 3L, Convert.ToInt64( total[ "Statements" ] ) );
			// 5 + 7 + 8 ms make the 20 ms total.
			Assert.Equal( 20.0, Convert.ToDouble( total[ "Total Duration (ms)" ] ) );
			Assert.Equal( 1L, Convert.ToInt64( total[ "Errors" ] ) );
			Assert.Equal( 2L, Convert.ToInt64( Row( result.Tables[ "Databases" ], "Database", "Orders" )[ "Statements" ] ) );
			Assert.Equal( "SELECT x", Row( result.Tables[ "Errors" ], "Database", "Orders" )[ "Statement" ] );
			html = RenderHtml( result, Path.Combine( stores.Folder, "summary.htm" ) );
			Assert.Contains( "Invalid column name", html );
			// The lower-case stock is the value given to the third statement, not its Stock
			// database.
			Assert.Contains( "<TD>stock</TD>", html );
		}

		[Fact]
		public void QuickReportGivesTheRowsOfItsQuery()
		{
			// Ordered by duration, the first row is the 5 ms Orders statement and the last is the
			// 8 ms Stock one.
			QuickReport report = new QuickReport( "SELECT DatabaseName, Duration FROM Prf_SqlTrace ORDER BY Duration", "SQL" );
			Exception error;
			DataSet result = Run( report, stores.Connections(), new Hashtable(), out error );
			Assert.Null( error );
			DataTable table = result.Tables[ 0 ];
			Assert.Equal( 3, table.Rows.Count );
			Assert.Equal( "Orders", table.Rows[ 0 ][ 0 ] );
			Assert.Equal( 5.0, Convert.ToDouble( table.Rows[ 0 ][ 1 ] ) );
			Assert.Equal( "Stock", table.Rows[ 2 ][ 0 ] );
			Assert.Equal( 8.0, Convert.ToDouble( table.Rows[ 2 ][ 1 ] ) );
		}

		[Fact]
		public void BatchRunAppliesThePostProcessorAndRunsTheDrillDowns()
		{
			IReport performance = StandardReports().PerformanceReport;
			Hashtable properties = new Hashtable();
			// The BatchMode property makes the run add the share column and the Calls tables
			// checked below.
			properties[ "BatchMode" ] = "BatchMode";
			Exception error;
			DataSet result = Run( performance, stores.Connections(), properties, out error );
			Assert.Null( error );

			DataTable methods = result.Tables[ "Method Performance" ];
			// Shares are taken of the 100 ms total: Checkout's 40 ms gives 40 % and Reserve's 60
			// ms gives 60 %, compared to six decimal places.
			Assert.Equal( 40.0, ( double )Row( methods, "Method", "Shop.Cart.Checkout" )[ "Share (%)" ], 6 );
			Assert.Equal( 60.0, ( double )Row( methods, "Method", "Shop.Stock.Reserve" )[ "Share (%)" ], 6 );

			DataTable calls = result.Tables[ "Calls of Shop.Cart.Checkout" ];
			Assert.NotNull( calls );
			Assert.Equal( 2, calls.Rows.Count );
			// Each drill-down table records in LinkTarget the report path and parameter it came
			// from, and its ID is what the rendered zoomTo link uses.
			Assert.Equal( @"Code\Method Calls(@Method=Shop.Cart.Checkout)", calls.ExtendedProperties[ "LinkTarget" ] );
			Assert.Single( result.Tables[ "Calls of Shop.Stock.Reserve" ].Rows );

			// On one page, a drill-down link jumps to the table its run produced.
			string html = RenderHtml( result, Path.Combine( stores.Folder, "batch.htm" ) );
			Assert.Contains( "zoomTo('" + calls.ExtendedProperties[ "ID" ] + "')", html );

			// Two reports that drill down into each other load.
			ReportRepository repository = new ReportRepository();
			// Each report links its column to the other, so the import has to finish and register
			// A despite the cycle.
			string linked = "<Report path='{0}' connection='SQL'><ResultSet name='R'><Query>SELECT 1 AS X FROM RDB$DATABASE</Query>" +
				"<Columns><Column name='X' source='X' linkTo='{1}' /></Columns></ResultSet></Report>";
			repository.ImportXmlFragment( "Test", "<Reports>" + string.Format( linked, "A", "B" ) + string.Format( linked, "B", "A" ) + "</Reports>" );
			Assert.NotNull( repository.GetReport( @"$\Test\A" ) );
		}

		[Fact]
		public void AFailingReportGivesItsErrorAndLeavesTheConnectionUsable()
		{
			ReportRepository repository = new ReportRepository();
			repository.ImportXmlFragment( "Test", "<Reports><Report path=\"Broken\" connection=\"SQL\"><ResultSet name=\"R\"><Query>SELECT NoSuchColumn FROM Prf_SqlTrace</Query></ResultSet></Report></Reports>" );
			IReport broken = repository.GetReport( @"$\Test\Broken" );
			Exception error;
			Run( broken, stores.Connections(), new Hashtable(), out error );
			Assert.NotNull( error );
			// The database's own error text, which names the column in upper case, comes back
			// through GetError.
			Assert.Contains( "NOSUCHCOLUMN", error.Message );

			Run( new QuickReport( "SELECT * FROM Prf_NoSuchTable", "SQL" ), stores.Connections(), new Hashtable(), out error );
			Assert.NotNull( error );

			Hashtable sqlOnly = new Hashtable();
			sqlOnly[ "SQL" ] = stores.SqlStore.ReadConnection;
			// With only the SQL connection given, the performance report fails with a message
			// naming the missing Code connection.
			Run( StandardReports().PerformanceReport, sqlOnly, new Hashtable(), out error );
			Assert.Equal( "Missing database connection (Code).", error.Message );

			// The failed runs rolled back their transactions: the connection still runs reports.
			DataSet result = Run( new QuickReport( "SELECT COUNT(*) FROM Prf_SqlTrace", "SQL" ), stores.Connections(), new Hashtable(), out error );
			Assert.Null( error );
			// The three inserted statements are still counted.
			Assert.Equal( 3L, Convert.ToInt64( result.Tables[ 0 ].Rows[ 0 ][ 0 ] ) );
		}
	}
}
