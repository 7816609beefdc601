/*
 * Checks that each smart grid filter keeps the right rows of the embedded Firebird stores, both as
 * a bare WHERE clause and through the transforms, dialogs and windows that edit it.
 * GridFilterStores builds SQL, code and GC stores with fixed rows, and Rows turns any clause into
 * a comma list of the RowIDs it keeps. The dialog tests run a modal dialog through
 * FilterDialogs.Drive: a WinForms timer finds the dialog once it is visible and acts on it inside
 * the dialog's own message loop. The service and window tests first call Module.Initialize, then
 * copy the dialog results back as the main window does.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.CodeProfiling.Filters;
using Brareza.Profiling.Framework;
using Brareza.Profiling.SQLProfiling.Filters;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.UI.Forms;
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
		/// <summary>
		/// Every row time is an offset from T0, so the time period filters can be checked with
		/// plain offsets.
		/// </summary>
		public static readonly DateTime T0 = new DateTime(2024, 3, 1, 10, 0, 0);
		/// <summary>
		/// These ids are static, so both fixture instances in a test run use the same ones; CodeA
		/// and CodeB also appear as code events of SQL rows 1 and 4.
		/// </summary>
		public static readonly Guid CodeA = Guid.NewGuid();
		public static readonly Guid CodeB = Guid.NewGuid();
		public static readonly Guid CodeC = Guid.NewGuid();
		public static readonly Guid[] SqlIds = { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

		/// <summary>
		/// Each fixture gets its own folder named after a new Guid, so two fixture instances never
		/// open the same database files.
		/// </summary>
		public readonly string Folder;
		public readonly FbDataStoreSql Sql;
		public readonly FbDataStoreCode Code;
		public readonly FbDataStoreGC GC;

		public GridFilterStores()
		{
			Folder = Path.Combine(Path.GetTempPath(), "gridfilters-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			// The current directory is process-wide state; the finally puts it back even when a
			// store constructor throws.
			string previous = Environment.CurrentDirectory;
			try
			{
				Environment.CurrentDirectory = Folder;
				Sql = new FbDataStoreSql();
				Code = new FbDataStoreCode();
				GC = new FbDataStoreGC();
			}
			finally
			{
				Environment.CurrentDirectory = previous;
			}

			// RowIDs 1..4 in this order.
			Sql.Insert(new object[] {
				new CombinedSqlProfilingEvent(SqlIds[0], "SELECT 1", "SELECT 1", 30, "at A", T0, "web", 1, new Guid[] { CodeA }, 10, "", null, "Main"),
				new CombinedSqlProfilingEvent(SqlIds[1], "UPDATE Orders", "UPDATE Orders", 30, "at B", T0.AddSeconds(1), "web", 2, null, 100, "Deadlock", "T1", "Main"),
				new CombinedSqlProfilingEvent(SqlIds[2], "EXEC spAudit", "EXEC spAudit", 30, "at C", T0.AddSeconds(10), "svc", 1, null, 5, "Return Value: 1", "T1", "Audit"),
				new CombinedSqlProfilingEvent(SqlIds[3], "SELECT O'Brien", "SELECT 2", 30, "at D", T0.AddSeconds(20), "svc", 3, new Guid[] { CodeB }, 200, "", null, "Main") });

			// Code RowIDs 1..3 follow this order: CodeA and CodeC are top-level calls with a
			// Guid.Empty parent, and CodeB is a child of CodeA. The durations 50, 20 and 500 ms
			// are what the duration filter tests rely on.
			ArrayList code = new ArrayList();
			AddCall(code, CodeA, Guid.Empty, "Web", "Page", "web", 1, T0, 50);
			AddCall(code, CodeB, CodeA, "Data", "Query", "web", 1, T0.AddSeconds(1), 20);
			AddCall(code, CodeC, Guid.Empty, "Data", "Batch", "svc", 7, T0.AddSeconds(30), 500);
			Code.Insert(code);

			// The senders alice, bob and O'Hara with designations Order, Ping and Order become
			// RowIDs 1..3; the apostrophe checks that a filter quotes its value.
			GC.Insert(new object[] { Send("alice", "Order"), Send("bob", "Ping"), Send("O'Hara", "Order") });
		}

		/// <summary>
		/// Builds a send with fixed channel "bus", time T0 and an empty header dictionary; the
		/// sender process name is the sender with ".exe" appended, e.g. "bob.exe".
		/// </summary>
		private static SendEvent Send(string sender, string designation)
		{
			SendEvent send = new SendEvent();
			send.MessageID = Guid.NewGuid();
			send.Channel = "bus";
			send.Sender = sender;
			send.SenderProcessName = sender + ".exe";
			send.SendTime = T0;
			send.Designation = designation;
			send.Headers = new System.Collections.Generic.Dictionary<string, string>();
			return send;
		}

		/// <summary>
		/// Appends a start event and then its stop event, sharing one id. The method name joins
		/// category and subcategory, e.g. "Data.Query", and the stop event has no sub-operation
		/// durations.
		/// </summary>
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
		/// The RowIDs a clause keeps, as the transforms query them (table alias Trace, and Send for
		/// the GC send table).
		/// </summary>
		public static string Rows(FbConnection connection, string table, string whereClause)
		{
			// Holds the connection's monitor while the command runs, so other code that locks the
			// same connection waits.
			lock (connection)
			{
				using (FbCommand command = connection.CreateCommand())
				{
					// The clause is pasted in as it stands. The table text must bring in the alias
					// Trace, because the ORDER BY uses Trace.RowID.
					command.CommandText = "SELECT Trace.RowID FROM " + table + " WHERE " + whereClause + " ORDER BY Trace.RowID";
					using (FbDataReader reader = command.ExecuteReader())
					{
						// An empty string means the clause kept no rows; otherwise e.g. "2,4".
						string rows = string.Empty;
						while (reader.Read())
							rows += (rows.Length > 0 ? "," : string.Empty) + reader.GetInt32(0);
						return rows;
					}
				}
			}
		}

		/// <summary>
		/// The stores are disposed before the folder is deleted because their database files are in
		/// it. An IOException from the delete is ignored.
		/// </summary>
		public void Dispose()
		{
			Sql.Dispose();
			Code.Dispose();
			GC.Dispose();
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

		/// <summary>
		/// Asks the filter for its clause in the FbDataStoreSql form and runs it on the SQL store's
		/// read connection.
		/// </summary>
		private string SqlRows(GridFilter filter)
		{
			return GridFilterStores.Rows(stores.Sql.ReadConnection, "Prf_SqlTrace Trace", filter.GetSqlWhereClause(typeof(FbDataStoreSql)));
		}

		private string CodeRows(GridFilter filter)
		{
			return GridFilterStores.Rows(stores.Code.ReadConnection, "Prf_CodeTrace Trace", filter.GetSqlWhereClause(typeof(FbDataStoreCode)));
		}

		private string GCRows(GridFilter filter)
		{
			// The GC trace table is joined to its send table on MessageID, which lets a clause use
			// the Send alias, e.g. Send.Sender.
			return GridFilterStores.Rows(stores.GC.ReadConnection, "Prf_GCTrace Trace JOIN Prf_GCTraceSend Send ON Trace.MessageID = Send.MessageID", filter.GetSqlWhereClause(typeof(FbDataStoreGC)));
		}

		/// <summary>
		/// SQL rows 1..4 have durations 10, 100, 5 and 200 ms, processes web, web, svc and svc, and
		/// threads 1, 2, 1 and 3.
		/// </summary>
		[Fact]
		public void SqlFiltersKeepTheMatchingRows()
		{
			// Errors leave out the empty and 'Return Value:' conditions.
			Assert.Equal("2", SqlRows(new SqlErrorsGridFilter()));

			// Durations of at least 100 ms keep rows 2 (100) and 4 (200).
			SqlAdvancedGridFilter advanced = new SqlAdvancedGridFilter();
			advanced.WhereClause = "Trace.Duration >= 100";
			Assert.Equal("2,4", SqlRows(advanced));

			SqlProcessGridFilter process = new SqlProcessGridFilter();
			process.Process = "svc";
			Assert.Equal("3,4", SqlRows(process));
			process.ThreadID = 3;
			Assert.Equal("4", SqlRows(process));
			// A null Process drops the process condition, so thread 1 alone keeps web row 1 and
			// svc row 3.
			process.Process = null;
			process.ThreadID = 1;
			Assert.Equal("1,3", SqlRows(process));

			SqlThreadIDGridFilter thread = new SqlThreadIDGridFilter();
			thread.ThreadID = 2;
			Assert.Equal("2", SqlRows(thread));

			// Only row 3 uses the Audit database, and only rows 2 and 3 name transaction T1.
			SqlDatabaseGridFilter database = new SqlDatabaseGridFilter();
			database.Database = "Audit";
			Assert.Equal("3", SqlRows(database));

			SqlTransactionGridFilter transaction = new SqlTransactionGridFilter();
			transaction.Transaction = "T1";
			Assert.Equal("2,3", SqlRows(transaction));

			// Only row 4 lists CodeB among its code events.
			SqlCodeEventGridFilter codeEvent = new SqlCodeEventGridFilter();
			codeEvent.EventID = GridFilterStores.CodeB.ToString();
			Assert.Equal("4", SqlRows(codeEvent));

			// Overlap: row 2 (1 s + 100 ms) ends after 1.05 s; row 3 starts at 10 s.
			SqlTimePeriodGridFilter period = new SqlTimePeriodGridFilter();
			// Row 1 ends at 10 ms, before the start, and row 4 starts at 20 s, after the end. Row
			// 3 starts exactly at the 10 s end and is kept, so the end bound counts as inside.
			period.StartTime = GridFilterStores.T0.AddMilliseconds(1050);
			period.EndTime = GridFilterStores.T0.AddSeconds(10);
			Assert.Equal("2,3", SqlRows(period));
			// The times are written the same in a culture with another calendar.
			ProfilerBuffers.InCulture("th-TH", delegate { Assert.Equal("2,3", SqlRows(period)); });
		}

		[Fact]
		public void CodeFiltersKeepTheMatchingRows()
		{
			// Category Data keeps CodeB (row 2) and CodeC (row 3); adding SubCategory Query leaves
			// only row 2.
			CodeCategoryGridFilter category = new CodeCategoryGridFilter();
			category.Category = "Data";
			Assert.Equal("2,3", CodeRows(category));
			category.SubCategory = "Query";
			Assert.Equal("2", CodeRows(category));

			// A minimum of 40 ms keeps the 50 and 500 ms calls; a maximum of 100 ms then drops the
			// 500 ms one.
			CodeDurationGridFilter duration = new CodeDurationGridFilter();
			duration.MinDuration = 40;
			Assert.Equal("1,3", CodeRows(duration));
			duration.MaxDuration = 100;
			Assert.Equal("1", CodeRows(duration));

			// Both web calls run on thread 1; CodeC is svc on thread 7.
			CodeProcessGridFilter process = new CodeProcessGridFilter();
			process.Process = "web";
			process.ThreadID = 1;
			Assert.Equal("1,2", CodeRows(process));

			CodeThreadIDGridFilter thread = new CodeThreadIDGridFilter();
			thread.ThreadID = 7;
			Assert.Equal("3", CodeRows(thread));

			// Row 1 runs 50 ms from T0, row 2 20 ms from T0 + 1 s.
			CodeTimePeriodGridFilter period = new CodeTimePeriodGridFilter();
			// The 40 ms start falls inside row 1's 0–50 ms run, so row 1 overlaps and stays. Row 3
			// starts at 30 s, after the end.
			period.StartTime = GridFilterStores.T0.AddMilliseconds(40);
			period.EndTime = GridFilterStores.T0.AddSeconds(2);
			Assert.Equal("1,2", CodeRows(period));
			ProfilerBuffers.InCulture("th-TH", delegate { Assert.Equal("1,2", CodeRows(period)); });

			CodeAdvancedGridFilter advanced = new CodeAdvancedGridFilter();
			// Compares against the braced ("B") form of the empty Guid; only CodeB has a parent.
			advanced.WhereClause = "Trace.ParentEntryID <> '" + Guid.Empty.ToString("B") + "'";
			Assert.Equal("2", CodeRows(advanced));
		}

		[Fact]
		public void GCFiltersKeepTheMatchingRows()
		{
			GCSenderGridFilter sender = new GCSenderGridFilter();
			// The sender contains an apostrophe, and only row 3 must match.
			sender.Sender = "O'Hara";
			Assert.Equal("3", GCRows(sender));

			// Rows 1 and 3 have designation Order.
			GCMessageTypeGridFilter type = new GCMessageTypeGridFilter();
			type.MessageType = "Order";
			Assert.Equal("1,3", GCRows(type));

			GCAdvancedGridFilter advanced = new GCAdvancedGridFilter();
			// Only bob starts with b.
			advanced.WhereClause = "Send.Sender LIKE 'b%'";
			Assert.Equal("2", GCRows(advanced));
		}
	}

	/// <summary>
	/// Drives the modal filter dialogs under Xvfb.
	/// </summary>
	internal static class FilterDialogs
	{
		/// <summary>
		/// Searches nested controls too and takes the first match; a missing name throws from the
		/// [0] index.
		/// </summary>
		public static T Find<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Runs show, which opens a modal dialog of type T, and act on that dialog once it is
		/// visible; act ends the dialog. A failing act cancels the dialog and fails the test.
		/// </summary>
		public static void Drive<T>(Action show, Action<T> act) where T : Form
		{
			// show blocks in the modal dialog's message loop. The timer is a WinForms timer, so
			// its ticks run in that loop on this thread.
			Exception error = null;
			bool found = false;
			Stopwatch watch = Stopwatch.StartNew();
			using (Timer timer = new Timer())
			{
				// Polls every 50 ms.
				timer.Interval = 50;
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms)
					{
						T dialog = form as T;
						// A form can be listed in OpenForms before it is visible; it is skipped
						// until it shows.
						if (dialog == null || !dialog.Visible)
							continue;
						// The timer is stopped before act runs, so act runs once even if it
						// processes messages.
						timer.Stop();
						found = true;
						try
						{
							act(dialog);
						}
						catch (Exception e)
						{
							error = e;
							// Setting DialogResult on the modal dialog closes it, which lets show
							// return after a failed act.
							dialog.DialogResult = DialogResult.Cancel;
						}
						return;
					}
					// After 10 s, every open dialog of type T is cancelled so show returns; found
					// stays false and the assertion below fails.
					if (watch.ElapsedMilliseconds > 10000)
					{
						// Bounded: a dialog that never showed as expected is cancelled.
						timer.Stop();
						foreach (Form form in Application.OpenForms)
						{
							if (form is T)
								form.DialogResult = DialogResult.Cancel;
						}
					}
				};
				timer.Start();
				show();
			}
			// The error from act is rethrown only after show has returned and the dialog is
			// closed.
			if (error != null)
				throw new Exception("The dialog step failed.", error);
			Assert.True(found, typeof(T).Name + " did not show.");
		}
	}

	/// <summary>
	/// Job: a smart grid filter, edited through its option dialogs and enabled and disabled, makes
	/// the transform over the Firebird store show only the matching rows.
	/// </summary>
	[Collection("Firebird stores")]
	public class GridFilterTransformTests : IClassFixture<GridFilterStores>
	{
		private readonly GridFilterStores stores;

		public GridFilterTransformTests(GridFilterStores stores)
		{
			this.stores = stores;
		}

		private static GridFilterCollection GridFiltersOf(object transform)
		{
			// GridFilters is a non-public instance property, so it is read through reflection.
			return (GridFilterCollection)transform.GetType().GetProperty("GridFilters", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(transform, null);
		}

		/// <summary>
		/// Looks up an option by name; an unknown name throws ArgumentException carrying that name.
		/// </summary>
		private static GridFilterOption Option(GridFilter filter, string name)
		{
			foreach (GridFilterOption option in filter.GetOptions())
			{
				if (option.Name == name)
					return option;
			}
			throw new ArgumentException(name);
		}

		[Fact]
		public void FiltersEditedInTheirDialogsChangeTheRowsShown()
		{
			Guid[] ids = GridFilterStores.SqlIds;
			// Shows compares rows by this OperationID, which the fixture fixed in SqlIds.
			Func<Profiling.ProfilerData, Guid> sqlId = delegate(Profiling.ProfilerData d) { return ((CombinedSqlProfilingEvent)d).OperationID; };
			using (Form owner = new Form())
			using (Profiling.SQLProfiling.BasicDataStoreTransform transform = new Profiling.SQLProfiling.BasicDataStoreTransform(stores.Sql))
			{
				owner.Show();
				GridFilterCollection filters = GridFiltersOf(transform);
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids), "step 1");

				SqlProcessGridFilter process = new SqlProcessGridFilter();
				filters.Add(process);
				// The filter is already in the collection when the dialog edits it; Close keeps
				// the typed text.
				FilterDialogs.Drive<GridFilterOptionForm>(() => GridFilterOptionForm.EditFilterOption(owner, process, Option(process, "Process")), delegate(GridFilterOptionForm dialog)
				{
					FilterDialogs.Find<TextBox>(dialog, "optionText").Text = "svc";
					FilterDialogs.Find<Button>(dialog, "closeButton").PerformClick();
				});
				Assert.Equal("svc", process.Process);
				// Process svc keeps rows 3 and 4.
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids[2], ids[3]), "step 2");

				FilterDialogs.Drive<GridFilterOptionForm>(() => GridFilterOptionForm.EditFilterOption(owner, process, Option(process, "ThreadID")), delegate(GridFilterOptionForm dialog)
				{
					// Thread 3 within svc leaves only row 4.
					FilterDialogs.Find<NumericUpDown>(dialog, "optionNumeric").Value = 3;
					FilterDialogs.Find<Button>(dialog, "closeButton").PerformClick();
				});
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids[3]), "step 3");

				// A disabled filter stays in the collection but no longer narrows the rows.
				process.Enabled = false;
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids), "step 4");

				SqlAdvancedGridFilter advanced = new SqlAdvancedGridFilter();
				filters.Add(advanced);
				FilterDialogs.Drive<GridFilterAdvancedForm>(() => GridFilterAdvancedForm.EditAdvancedFilter(owner, advanced), delegate(GridFilterAdvancedForm dialog)
				{
					// The padding spaces are trimmed, as the next assertion checks.
					FilterDialogs.Find<TextBox>(dialog, "clauseText").Text = " Trace.Duration >= 100 ";
					FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
				});
				Assert.Equal("Trace.Duration >= 100", advanced.WhereClause);
				// At least 100 ms keeps rows 2 and 4.
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids[1], ids[3]), "step 5");

				// Both enabled filters apply together; Cancel leaves the clause as it was.
				process.Enabled = true;
				// svc on thread 3 and at least 100 ms together leave only row 4.
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids[3]), "step 6");
				FilterDialogs.Drive<GridFilterAdvancedForm>(() => GridFilterAdvancedForm.EditAdvancedFilter(owner, advanced), delegate(GridFilterAdvancedForm dialog)
				{
					FilterDialogs.Find<TextBox>(dialog, "clauseText").Text = "Trace.Duration < 0";
					FilterDialogs.Find<Button>(dialog, "cancelButton").PerformClick();
				});
				Assert.Equal("Trace.Duration >= 100", advanced.WhereClause);

				// With both filters removed, all four rows show again.
				filters.Remove(process);
				filters.Remove(advanced);
				Assert.True(ProfilerBuffers.Shows(transform, sqlId, ids), "step 7");
			}
		}
	}

	/// <summary>
	/// Job: the SQL filter dialogs, the code category dialog and the counters dialog change the
	/// service settings they edit, joined as the main window joins them (dialog, project, module).
	/// </summary>
	public class FilterDialogServiceTests : ProfilerAppTest
	{
		[Fact]
		public void FilterDialogsChangeTheServiceFilters()
		{
			Module.Initialize();
			Project project = Module.ActiveProject;
			// The "#disabled " prefix marks the second filter as off; the dialog shows it
			// unchecked.
			project.SqlTraceFilters = new string[] { "$Duration > 5", "#disabled $ThreadID == 3" };
			// A category with a null subcategory is listed by its name alone ("Noise"), the other
			// as "Web\Page".
			Module.PassthroughFilter.AddCategory("Web", "Page");
			Module.PassthroughFilter.AddCategory("Noise", null);

			using (Form owner = new Form())
			{
				owner.Show();

				// Cancel hands back nothing to store.
				FilterDialogs.Drive<FiltersForm>(() => Assert.Null(FiltersForm.ViewFilters(owner, project.SqlTraceFilters)), delegate(FiltersForm dialog)
				{
					FilterDialogs.Find<Button>(dialog, "cancelButton").PerformClick();
				});

				string[] sqlFilters = null;
				FilterDialogs.Drive<FiltersForm>(() => sqlFilters = FiltersForm.ViewFilters(owner, project.SqlTraceFilters), delegate(FiltersForm dialog)
				{
					CheckedListBox list = FilterDialogs.Find<CheckedListBox>(dialog, "filterList");
					Assert.Equal(new bool[] { true, false }, new bool[] { list.GetItemChecked(0), list.GetItemChecked(1) });
					// Unchecks the first filter, removes the second and adds a new one, so two
					// filters come back: the first disabled, the added one second.
					list.SetItemChecked(0, false);
					list.SelectedIndex = 1;
					FilterDialogs.Find<Button>(dialog, "removeButton").PerformClick();
					FilterDialogs.Find<TextBox>(dialog, "filterText").Text = "$Query >< 'Orders'";
					FilterDialogs.Find<Button>(dialog, "addButton").PerformClick();
					FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
				});
				// The dialog only returns the list; it reaches the service when the project takes
				// it and Module.NotifySqlFiltersChanged runs.
				project.SqlTraceFilters = sqlFilters;
				Module.NotifySqlFiltersChanged();

				IFilter[] serviceFilters = SqlProfilerService.PublishedService.Filters;
				Assert.Equal(2, serviceFilters.Length);
				Assert.False(((SqlFilter)serviceFilters[0]).Enabled);
				SqlProfilerData orders = new CombinedSqlProfilingEvent(Guid.NewGuid(), "UPDATE Orders", "UPDATE Orders", 30, "at A", DateTime.Now, "web", 1, null, 1, "", null, "Main");
				Assert.Equal(FilterMatch.Allow, serviceFilters[1].IsMatch(orders));

				// -1 and false are the starting values; substring stays null because its option is
				// left off.
				string substring = null;
				double duration = -1;
				bool apply = false, nested = false, errors = false;
				FilterDialogs.Drive<BasicFiltersForm>(() => BasicFiltersForm.ViewFilters(owner, ref substring, ref duration, ref apply, ref nested, ref errors), delegate(BasicFiltersForm dialog)
				{
					FilterDialogs.Find<CheckBox>(dialog, "durationCheck").Checked = true;
					// With durationCheck on, 2.5 becomes the service's DurationFilter.
					FilterDialogs.Find<NumericUpDown>(dialog, "durationNumeric").Value = 2.5m;
					FilterDialogs.Find<CheckBox>(dialog, "errorsCheck").Checked = true;
					FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
				});
				Assert.Null(substring);
				project.SqlTraceDurationFilter = duration;
				project.SqlTraceCaptureOnlyErrors = errors;
				Module.NotifySqlFiltersChanged();
				Assert.Equal(2.5, SqlProfilerService.PublishedService.DurationFilter);
				Assert.True(SqlProfilerService.PublishedService.CaptureOnlyErrors);

				// The allow and deny lists start from the project's and come back through ref.
				string[] allow = project.CodeTraceAllowFilters, deny = project.CodeTraceDisallowFilters;
				bool applyTransform = true, filterImplicit = false, filterTopLevel = false, captureTopLevel = false;
				double minimumDuration = -1;
				bool accepted = false;
				FilterDialogs.Drive<CategoryFiltersForm>(() => accepted = CategoryFiltersForm.ViewFilters(owner, ref allow, ref deny, ref applyTransform, ref filterImplicit, ref filterTopLevel, ref minimumDuration, ref captureTopLevel, Module.PassthroughFilter), delegate(CategoryFiltersForm dialog)
				{
					ListBox known = FilterDialogs.Find<ListBox>(dialog, "knownList");
					known.SelectedItem = "Web\\Page";
					FilterDialogs.Find<Button>(dialog, "allowButton").PerformClick();
					known.SelectedItem = "Noise";
					FilterDialogs.Find<Button>(dialog, "denyButton").PerformClick();
					FilterDialogs.Find<CheckBox>(dialog, "implicitCheck").Checked = true;
					FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
				});
				Assert.True(accepted);
				project.CodeTraceAllowFilters = allow;
				project.CodeTraceDisallowFilters = deny;
				project.CodeTraceFilterImplicit = filterImplicit;
				Module.NotifyCodeFiltersChanged();

				// The category filter is read as the service's second filter.
				CategoryCodeFilter categories = (CategoryCodeFilter)CodeProfilerService.PublishedService.Filters[1];
				Assert.Equal(new string[] { "Web\\Page" }, categories.AllowFilters);
				Assert.Equal(new string[] { "Noise" }, categories.DisallowFilters);
				Assert.True(categories.FilterImplicit);

				// The counters dialog's second tab takes a name in sql0 and a filter in sql1. Its
				// result is read straight from the service, with no project step in between.
				FilterDialogs.Drive<PerformanceCountersForm>(() => PerformanceCountersForm.EditPerformanceCounters(owner), delegate(PerformanceCountersForm dialog)
				{
					FilterDialogs.Find<TabControl>(dialog, "tabs").SelectedIndex = 1;
					FilterDialogs.Find<TextBox>(dialog, "sql0").Text = "Slow";
					FilterDialogs.Find<TextBox>(dialog, "sql1").Text = "$Duration > 100";
					FilterDialogs.Find<Button>(dialog, "sqlAdd").PerformClick();
					FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
				});
				Profiling.SQLProfiling.PerformanceCounterDefinition counter = SqlProfilerService.PublishedService.PerformanceCounters[0];
				Assert.Equal("Slow", counter.Name);
				Assert.Equal("$Duration > 100", counter.Filter);
			}
		}
	}

	/// <summary>
	/// Job: a filter created in the Smart Grid Filters window (New), edited through its option link
	/// and switched off and on in its list, changes the rows the SQL transform of the user interface
	/// shows over the Firebird store.
	/// </summary>
	public class GridFiltersFormTests : ProfilerAppTest
	{
		/// <summary>
		/// Runs the message loop until done holds or 10 s pass, and returns the final check.
		/// </summary>
		private static bool Pump(Func<bool> done)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!done() && watch.ElapsedMilliseconds < 10000)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(20);
			}
			return done();
		}

		[Fact]
		public void NewFilterEditedByItsLinkAndSwitchedFiltersTheGrid()
		{
			Module.Initialize();
			Guid web = Guid.NewGuid(), svc = Guid.NewGuid();
			// Two rows that differ in process (web and svc) and thread.
			Module.SqlStore.Insert(new object[] {
				new CombinedSqlProfilingEvent(web, "SELECT 1", "SELECT 1", 30, "at A", GridFilterStores.T0, "web", 1, null, 10, "", null, "Main"),
				new CombinedSqlProfilingEvent(svc, "SELECT 2", "SELECT 2", 30, "at B", GridFilterStores.T0, "svc", 2, null, 10, "", null, "Main") });

			// The user interface's transforms over the module's stores, as the main window's
			// registration makes them.
			UIModule ui = new UIModule();
			// The private interfaceActive flag is set before the three notifications that build
			// the transforms.
			typeof(UIModule).GetField("interfaceActive", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ui, true);
			ui.NotifySqlDataStoreChanged(Module.SqlStore);
			ui.NotifyCodeDataStoreChanged(Module.CodeStore);
			ui.NotifyGCDataStoreChanged(Module.GCStore);
			// The form reaches the UI module through this registration; the finally clears it with
			// null.
			ProfilerApplication.CurrentApplication.RegisterRuntimeModule(UIModule.ModuleName, ui);
			Func<ProfilerData, Guid> id = delegate(ProfilerData d) { return ((CombinedSqlProfilingEvent)d).OperationID; };
			try
			{
				using (GridFiltersForm form = new GridFiltersForm())
				{
					form.Show();
					Assert.True(ProfilerBuffers.Shows(ui.SqlTransform, id, web, svc));

					// New opens the kind list; "Sql: Process" is chosen by its text.
					FilterDialogs.Drive<NewGridFilterForm>(() => FilterDialogs.Find<Button>(form, "newButton").PerformClick(), delegate(NewGridFilterForm dialog)
					{
						ListBox kinds = FilterDialogs.Find<ListBox>(dialog, "kindList");
						foreach (object kind in kinds.Items)
						{
							if (kind.ToString() == "Sql: Process")
								kinds.SelectedItem = kind;
						}
						FilterDialogs.Find<Button>(dialog, "okButton").PerformClick();
					});
					CheckedListBox list = FilterDialogs.Find<CheckedListBox>(form, "filterList");
					// The window's list is waited for, since it may update only after messages are
					// processed.
					Assert.True(Pump(() => list.Items.Count == 1));
					SqlProcessGridFilter filter = null;
					// The loop keeps the last filter in the transform's collection, which is the
					// only one at this point.
					foreach (GridFilter added in (GridFilterCollection)typeof(Profiling.SQLProfiling.BasicDataStoreTransform).GetProperty("GridFilters", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ui.SqlTransform, null))
						filter = (SqlProcessGridFilter)added;

					// A click on the Process link of the description.
					Brareza.Diagnostics.UI.Controls.RichTextBoxEx text = FilterDialogs.Find<Brareza.Diagnostics.UI.Controls.RichTextBoxEx>(form, "filterText");
					// Takes a point one character into the last "(any)" of the description, where
					// the unset Process option is shown. The 2 and 3 pixel offsets move the click
					// inside that character.
					System.Drawing.Point at = text.GetPositionFromCharIndex(text.Text.LastIndexOf("(any)") + 1);
					FilterDialogs.Drive<GridFilterOptionForm>(delegate
					{
						// OnMouseUp is protected, so it is called through reflection to stand in
						// for a click that opens the option dialog.
						typeof(Control).GetMethod("OnMouseUp", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(text, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X + 2, at.Y + 3, 0) });
						Pump(() => filter.Process != null);
					}, delegate(GridFilterOptionForm dialog)
					{
						FilterDialogs.Find<TextBox>(dialog, "optionText").Text = "svc";
						FilterDialogs.Find<Button>(dialog, "closeButton").PerformClick();
					});
					Assert.Equal("svc", filter.Process);
					// The list text is rebuilt from the filter's description and must now name
					// 'svc'.
					Assert.True(Pump(() => list.Items[0].ToString().Contains("'svc'")));
					Assert.True(ProfilerBuffers.Shows(ui.SqlTransform, id, svc));

					// Unchecking the list item turns the filter off, and checking it turns it back
					// on.
					list.SetItemChecked(0, false);
					Assert.False(filter.Enabled);
					Assert.True(ProfilerBuffers.Shows(ui.SqlTransform, id, web, svc));
					list.SetItemChecked(0, true);
					Assert.True(ProfilerBuffers.Shows(ui.SqlTransform, id, svc));

					// Deleting the selected item removes the filter, and both rows show again.
					list.SelectedIndex = 0;
					FilterDialogs.Find<Button>(form, "deleteButton").PerformClick();
					Assert.True(Pump(() => list.Items.Count == 0));
					Assert.True(ProfilerBuffers.Shows(ui.SqlTransform, id, web, svc));
				}
			}
			finally
			{
				// Clears the registration even when an assertion fails.
				ProfilerApplication.CurrentApplication.RegisterRuntimeModule(UIModule.ModuleName, null);
			}
		}
	}
}
