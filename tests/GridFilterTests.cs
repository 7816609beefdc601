using System;
using System.Collections;
using System.IO;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.SQLProfiling;
using FirebirdSql.Data.FirebirdClient;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// Embedded Firebird SQL and code stores in a temporary folder, with a few rows each. The
	/// stores open their database in the current folder, so the fixture switches to the temporary
	/// folder only while they connect.
	/// </summary>
	public class GridFilterStores : IDisposable
	{
		public static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);
		public static readonly Guid CodeA = Guid.NewGuid();
		public static readonly Guid CodeB = Guid.NewGuid();

		public readonly string Folder;
		public readonly FbDataStoreSql Sql;
		public readonly FbDataStoreCode Code;

		public GridFilterStores()
		{
			Folder = Path.Combine(Path.GetTempPath(), "gridfilters-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			string previous = Environment.CurrentDirectory;
			try
			{
				Environment.CurrentDirectory = Folder;
				Sql = new FbDataStoreSql();
				Code = new FbDataStoreCode();
			}
			finally
			{
				Environment.CurrentDirectory = previous;
			}

			// RowIDs 1..4 in this order.
			Sql.Insert(new object[] {
				new CombinedSqlProfilingEvent(Guid.NewGuid(), "SELECT 1", "SELECT 1", 30, "at A", T0, "web", 1, new Guid[] { CodeA }, 10, "", null, "Main"),
				new CombinedSqlProfilingEvent(Guid.NewGuid(), "UPDATE Orders", "UPDATE Orders", 30, "at B", T0.AddSeconds(1), "web", 2, null, 100, "Deadlock", "T1", "Main"),
				new CombinedSqlProfilingEvent(Guid.NewGuid(), "EXEC spAudit", "EXEC spAudit", 30, "at C", T0.AddSeconds(10), "svc", 1, null, 5, "Return Value: 1", "T1", "Audit"),
				new CombinedSqlProfilingEvent(Guid.NewGuid(), "SELECT O'Brien", "SELECT 2", 30, "at D", T0.AddSeconds(20), "svc", 3, new Guid[] { CodeB }, 200, "", null, "Main") });

			ArrayList code = new ArrayList();
			AddCall(code, CodeA, Guid.Empty, "Web", "Page", "web", 1, T0, 50);
			AddCall(code, CodeB, CodeA, "Data", "Query", "web", 1, T0.AddSeconds(1), 20);
			AddCall(code, Guid.NewGuid(), Guid.Empty, "Data", "Batch", "svc", 7, T0.AddSeconds(30), 500);
			Code.Insert(code);
		}

		private static void AddCall(ArrayList list, Guid id, Guid parent, string category, string subCategory, string process, int thread, DateTime start, double duration)
		{
			StartProfilingEvent startEvent = new StartProfilingEvent();
			startEvent.ProfilerId = id;
			startEvent.ParentProfilerId = parent;
			startEvent.MethodName = category + "." + subCategory;
			startEvent.Category = category;
			startEvent.Subcategory = subCategory;
			startEvent.StackTrace = "at " + subCategory;
			startEvent.AppDomainName = "app";
			startEvent.ThreadID = thread;
			startEvent.UserName = "user";
			startEvent.ProcessName = process;
			startEvent.StartDate = start;
			startEvent.FunctionParameters = new FunctionParameter[0];
			list.Add(startEvent);

			StopProfilingEvent stopEvent = new StopProfilingEvent();
			stopEvent.ProfilerId = id;
			stopEvent.Duration = duration;
			stopEvent.SubOperationDurations = new Hashtable();
			stopEvent.FunctionParameters = new FunctionParameter[0];
			list.Add(stopEvent);
		}

		/// <summary>
		/// The RowIDs a clause keeps, as the transforms query them (table alias Trace).
		/// </summary>
		public static string Rows(FbConnection connection, string table, string whereClause)
		{
			lock (connection)
			{
				using (FbCommand command = connection.CreateCommand())
				{
					command.CommandText = "SELECT RowID FROM " + table + " Trace WHERE " + whereClause + " ORDER BY RowID";
					using (FbDataReader reader = command.ExecuteReader())
					{
						string rows = string.Empty;
						while (reader.Read())
							rows += (rows.Length > 0 ? "," : string.Empty) + reader.GetInt32(0);
						return rows;
					}
				}
			}
		}

		public void Dispose()
		{
			Sql.Dispose();
			Code.Dispose();
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// Each smart grid filter's WHERE clause for the Firebird stores, run on the stores.
	/// </summary>
	[Collection("Firebird stores")]
	public class GridFilterWhereClauseTests : IClassFixture<GridFilterStores>
	{
		private readonly GridFilterStores stores;

		public GridFilterWhereClauseTests(GridFilterStores stores)
		{
			this.stores = stores;
		}

		private string SqlRows(GridFilter filter)
		{
			return GridFilterStores.Rows(stores.Sql.ReadConnection, "Prf_SqlTrace", filter.GetSqlWhereClause(typeof(FbDataStoreSql)));
		}

		private string CodeRows(GridFilter filter)
		{
			return GridFilterStores.Rows(stores.Code.ReadConnection, "Prf_CodeTrace", filter.GetSqlWhereClause(typeof(FbDataStoreCode)));
		}

		[Fact]
		public void SqlFiltersKeepTheMatchingRows()
		{
			// Errors leave out the empty and 'Return Value:' conditions.
			Assert.Equal("2", SqlRows(new SqlErrorsGridFilter()));

			SqlAdvancedGridFilter advanced = new SqlAdvancedGridFilter();
			advanced.WhereClause = "Trace.Duration >= 100";
			Assert.Equal("2,4", SqlRows(advanced));

			SqlProcessGridFilter process = new SqlProcessGridFilter();
			process.Process = "svc";
			Assert.Equal("3,4", SqlRows(process));
			process.ThreadID = 3;
			Assert.Equal("4", SqlRows(process));
			process.Process = null;
			process.ThreadID = 1;
			Assert.Equal("1,3", SqlRows(process));

			SqlThreadIDGridFilter thread = new SqlThreadIDGridFilter();
			thread.ThreadID = 2;
			Assert.Equal("2", SqlRows(thread));

			SqlDatabaseGridFilter database = new SqlDatabaseGridFilter();
			database.Database = "Audit";
			Assert.Equal("3", SqlRows(database));

			SqlTransactionGridFilter transaction = new SqlTransactionGridFilter();
			transaction.Transaction = "T1";
			Assert.Equal("2,3", SqlRows(transaction));

			SqlCodeEventGridFilter codeEvent = new SqlCodeEventGridFilter();
			codeEvent.EventID = GridFilterStores.CodeB.ToString();
			Assert.Equal("4", SqlRows(codeEvent));

			// Overlap: row 2 (1 s + 100 ms) ends after 1.05 s; row 3 starts at 10 s.
			SqlTimePeriodGridFilter period = new SqlTimePeriodGridFilter();
			period.StartTime = GridFilterStores.T0.AddMilliseconds(1050);
			period.EndTime = GridFilterStores.T0.AddSeconds(10);
			Assert.Equal("2,3", SqlRows(period));
		}

		[Fact]
		public void CodeFiltersKeepTheMatchingRows()
		{
			CodeCategoryGridFilter category = new CodeCategoryGridFilter();
			category.Category = "Data";
			Assert.Equal("2,3", CodeRows(category));
			category.SubCategory = "Query";
			Assert.Equal("2", CodeRows(category));

			CodeDurationGridFilter duration = new CodeDurationGridFilter();
			duration.MinDuration = 40;
			Assert.Equal("1,3", CodeRows(duration));
			duration.MaxDuration = 100;
			Assert.Equal("1", CodeRows(duration));

			CodeProcessGridFilter process = new CodeProcessGridFilter();
			process.Process = "web";
			process.ThreadID = 1;
			Assert.Equal("1,2", CodeRows(process));

			CodeThreadIDGridFilter thread = new CodeThreadIDGridFilter();
			thread.ThreadID = 7;
			Assert.Equal("3", CodeRows(thread));

			// Row 1 runs 50 ms from T0, row 2 20 ms from T0 + 1 s.
			CodeTimePeriodGridFilter period = new CodeTimePeriodGridFilter();
			period.StartTime = GridFilterStores.T0.AddMilliseconds(40);
			period.EndTime = GridFilterStores.T0.AddSeconds(2);
			Assert.Equal("1,2", CodeRows(period));

			CodeAdvancedGridFilter advanced = new CodeAdvancedGridFilter();
			advanced.WhereClause = "Trace.ParentEntryID <> '" + Guid.Empty.ToString("B") + "'";
			Assert.Equal("2", CodeRows(advanced));
		}
	}
}
