using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

using Brareza.Diagnostics.SourceGrid;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.UI.Forms;

namespace Brareza.Tests
{
	/// <summary>
	/// The main window's jobs, through its own handlers, over the embedded Firebird stores and the
	/// stand-in profiled process.
	/// </summary>
	public class ProfilerMainFormTests : ProfilerAppTest
	{
		private readonly MainForm form;
		private readonly System.Windows.Forms.Timer dialogAnswerer = new System.Windows.Forms.Timer();

		public ProfilerMainFormTests()
		{
			ProfilerApplication application = ProfilerApplication.CurrentApplication;
			application.CommandLine = new ProfilerCommandLineOptions(new string[0]);
			application.RegisterRuntimeModule(UIModule.ModuleName, new UIModule());
			application.RegisterRuntimeModule(ReportsModule.ModuleName, new ReportsModule());
			application.RegisterRuntimeModule(ReflectorModule.ModuleName, new ReflectorModule());
			Module.Initialize();
			application.ReportsModule.Initialize();
			// Drop flags a test before may have left.
			bool ignored = application.StartFlag | application.StopFlag | application.ShutdownFlag;

			form = new MainForm();
			// The setup wizard is shown once per window; it is not what these tests are about.
			Set("configurationWizardShown", true);
			form.Show();

			// Confirmations and the About box are answered as a user would: OK (or Yes).
			dialogAnswerer.Interval = 200;
			dialogAnswerer.Tick += delegate
			{
				foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
				{
					if (open == form || !open.Modal)
						continue;
					foreach (Button button in open.Controls.OfType<Button>())
					{
						string text = button.Text.Replace("&", string.Empty);
						if (text == "OK" || text == "Yes")
						{
							button.PerformClick();
							return;
						}
					}
				}
			};
			dialogAnswerer.Start();
			Pump(() => form.IsHandleCreated, 5000);
		}

		public override void Dispose()
		{
			dialogAnswerer.Dispose();
			// A code-block tree build holds the tree while it invokes the window, and disposing
			// the tree waits for that lock: the build ends first.
			TreeView tree = Get<TreeView>("codeBlockTree");
			Pump(() => { if (!Monitor.TryEnter(tree)) return false; Monitor.Exit(tree); return true; }, 10000);
			if (!form.IsDisposed)
				form.Dispose();
			// The debug console's own message loop would take the X events of later tests' windows.
			Brareza.Diagnostics.UI.Forms.DebugConsole console = ProfilerApplication.CurrentApplication.UIModule.DebugConsole;
			if (console != null)
				console.Invoke(new MethodInvoker(console.Close));
			ProfilerApplication.CurrentApplication.RegisterRuntimeModule(UIModule.ModuleName, null);
			Module.EndProfiling(false);
			base.Dispose();
		}

		private T Get<T>(string name)
		{
			return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
		}

		private void Set(string name, object value)
		{
			typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, value);
		}

		private object Call(string name, params object[] args)
		{
			MethodInfo method = typeof(MainForm).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
				.First(m => m.Name == name && m.GetParameters().Length == args.Length);
			return method.Invoke(form, args);
		}

		/// <summary>
		/// A click on a menu item, toolbar button or check box of the form: its handler by name.
		/// </summary>
		private void Click(string handler)
		{
			Call(handler, form, EventArgs.Empty);
			Application.DoEvents();
		}

		private static bool Pump(Func<bool> done, int milliseconds)
		{
			DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
			while (!done() && DateTime.Now < until)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			return done();
		}

		/// <summary>
		/// One tick of the 500 ms refresh timer, as the timer raises it.
		/// </summary>
		private void Tick()
		{
			Click("refreshTimer_Tick");
		}

		/// <summary>
		/// The grid's data rows once the refresh timer shows the given count; filtering transforms
		/// index the stores on a thread of their own, so the count may take a while.
		/// </summary>
		private void AssertRows(string grid, int expected)
		{
			WindowGrid target = Get<WindowGrid>(grid);
			Pump(() => { Tick(); return target.RowsCount - 1 == expected; }, 10000);
			Assert.Equal(expected, target.RowsCount - 1);
		}

		private void Select(string grid, int row)
		{
			Get<WindowGrid>(grid).Selection.Focus(new Position(row + 1, 0));
			Application.DoEvents();
		}

		/// <summary>
		/// Profiling through the menu while the stand-in process sends its events, then Stop.
		/// </summary>
		private void Profile(params string[] events)
		{
			Click("startBothItem_Click");
			Assert.True(CodeProfilerService.ProfilerEnabledCode && SqlProfilerService.ProfilerEnabledSql);
			Profiled(events);
			Click("endItem_Click");
			Assert.False(CodeProfilerService.ProfilerEnabledCode || SqlProfilerService.ProfilerEnabledSql);
		}

		/// <summary>
		/// A find from the focused row, which must end on the given grid row.
		/// </summary>
		private void Find(string handler, int row)
		{
			Click(handler);
			WindowGrid grid = Get<WindowGrid>("gridSql");
			Assert.True(Pump(() => !Get<bool>("asyncFindActive"), 10000));
			Application.DoEvents();
			Assert.Equal(row, grid.Selection.FocusPosition.Row);
		}

		[Fact]
		public void ImportedRowsFillTheGridsAndTheSelectionFillsThePanes()
		{
			// A zero-impact buffer, imported as File > Import does.
			string codeBuffer = CodeProfilerService.PublishedService.EnableZeroImpact();
			string sqlBuffer = SqlProfilerService.PublishedService.EnableZeroImpact();
			Module.BeginProfiling(true, true, false);
			Profiled("code:3:Web:Page:Render", "sql:10::SELECT name FROM items");
			Module.EndProfiling(true);
			CodeProfilerService.PublishedService.DisableZeroImpact();
			SqlProfilerService.PublishedService.DisableZeroImpact();
			AssertRows("gridSql", 0);
			Module.ImportBuffer(codeBuffer, null, false);
			Module.ImportBuffer(sqlBuffer, null, false);

			AssertRows("gridSql", 1);
			AssertRows("gridCode", 1);
			Assert.Equal("1/1/0", Get<StatusBarPanel>("countPanel").Text);

			Select("gridSql", 0);
			Assert.Equal("SELECT name FROM items", Get<RichTextBoxEx>("sqlText").Text.Trim());
			RichTextBoxEx trace = Get<RichTextBoxEx>("traceText");
			Assert.NotEqual("No stack trace available.", trace.Text);

			// The stack trace pane offers the decompiler while Reflector.exe stands beside the
			// program; its item starts it with the member of the selected line.
			Func<bool> offered = delegate
			{
				ContextMenu menu = new ContextMenu();
				Call("traceText_CreateContextMenu", trace, new CreateContextMenuEventArgs(menu));
				return menu.MenuItems.Cast<MenuItem>().Any(item => item.Text == "View &Code...");
			};
			Assert.False(offered());
			string reflector = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reflector.exe");
			string opened = System.IO.Path.Combine(Folder, "opened.txt");
			CompileMarker(reflector, opened, "args[0]");
			try
			{
				// Each menu gets the items again, not only the first one.
				Assert.True(offered() && offered());
				trace.SelectionStart = trace.GetFirstCharIndexFromLine(1);
				Click("reflectorItem_Click");
				// The file is there before its text: the text is what is waited for.
				Func<string> text = () => System.IO.File.Exists(opened) ? System.IO.File.ReadAllText(opened) : string.Empty;
				Pump(() => text().Length > 0, 10000);
				Assert.Equal("Brareza.Stubs.ProfiledProcess.Main", text());
			}
			finally
			{
				System.IO.File.Delete(reflector);
			}

			Get<TabControl>("gridTabs").SelectedTab = Get<TabPage>("tabCode");
			Select("gridCode", 0);
			TreeView tree = Get<TreeView>("codeBlockTree");
			Assert.True(Pump(() => tree.Nodes.Count == 1, 10000));
			Assert.StartsWith("Web\\Page : ", tree.Nodes[0].Text);
		}

		[Fact]
		public void StartStopAndClearWorkFromTheMenusAndTheWizard()
		{
			Profile("code:3:Web:Page:Render", "sql:10::SELECT 1", "sql:20:Deadlock victim:UPDATE t SET a = 1");
			AssertRows("gridSql", 2);
			AssertRows("gridCode", 1);
			Assert.Equal("Ready.", Get<StatusBarPanel>("statusPanel").Text);

			// Each clear asks first; the answer here is OK.
			Click("clearSqlItem_Click");
			AssertRows("gridSql", 0);
			AssertRows("gridCode", 1);
			Click("clearCodeItem_Click");
			AssertRows("gridCode", 0);

			// Profiling started by the configuration wizard shows in the window, which stops it;
			// a scheduled stop shows too.
			foreach (bool scheduledStop in new bool[] { false, true })
			{
				ConfigurationWizardForm wizard = new ConfigurationWizardForm();
				wizard.Show();
				Button next = (Button)typeof(Brareza.Diagnostics.UI.Forms.WizardBaseForm).GetField("btnNext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wizard);
				for (int page = 0; page < 4; page++)
					next.PerformClick();
				((CheckBox)wizard.Controls.Find("stopCheck", true)[0]).Checked = scheduledStop;
				((NumericUpDown)wizard.Controls.Find("durationMinutes", true)[0]).Value = 0.05m;
				next.PerformClick();
				next.PerformClick();
				Assert.True(Pump(() => Get<StatusBarPanel>("statusPanel").Text == "Profiling..." && Get<MenuItem>("endItem").Enabled, 10000));
				Assert.True(CodeProfilerService.ProfilerEnabledCode && SqlProfilerService.ProfilerEnabledSql);
				if (!scheduledStop)
					Click("endItem_Click");
				Assert.True(Pump(() => Get<StatusBarPanel>("statusPanel").Text == "Ready." && Get<MenuItem>("beginItem").Enabled, 10000));
				Assert.False(CodeProfilerService.ProfilerEnabledCode || SqlProfilerService.ProfilerEnabledSql);
			}
		}

		[Fact]
		public void FindMovesToMatchesAndSmartFiltersChangeTheRows()
		{
			Profile("code:3:Web:Page:Render", "sql:1::SELECT a", "sql:2::UPDATE b", "sql:3:Timeout:SELECT c", "sql:4::UPDATE d");
			AssertRows("gridSql", 4);
			WindowGrid grid = Get<WindowGrid>("gridSql");
			TextBox findText = Get<TextBox>("findText");

			Select("gridSql", 0);
			findText.Text = "update";
			Find("findNext_Click", 2);
			Find("findNext_Click", 4);

			// Inverted: the next row that does not match.
			findText.Text = "-UPDATE";
			Find("findPrevious_Click", 3);

			// A regular expression; matching ignores case until Match case is ticked.
			Get<CheckBox>("regexCheck").Checked = true;
			findText.Text = "^select [ac]$";
			Find("findPrevious_Click", 1);
			Get<CheckBox>("caseCheck").Checked = true;
			Assert.DoesNotMatch(Get<Regex>("findRegexCompiled"), "SELECT a");

			// The smart filter "Show Errors" leaves the failed statement only, and the status bar
			// counts follow. Added to a filter already on (all rows of the process), it is applied
			// while the grid shows the rows it read before: once applied, the grid reads them again.
			Select("gridSql", 0);
			Call("SqlSmartFilterClickHandler", new MenuItem("Filter on Process"), EventArgs.Empty);
			Assert.True(Pump(() => { Tick(); return Shown(grid) == "SELECT a|UPDATE b|SELECT c|UPDATE d"; }, 10000), Shown(grid));
			Call("SqlSmartFilterClickHandler", new MenuItem("Show Errors"), EventArgs.Empty);
			Shown(grid);
			Assert.True(SpinWait.SpinUntil(() => ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Count == 1, 10000));
			AssertRows("gridSql", 1);
			AssertRows("gridCode", 1);
			Assert.Equal("1/1/0", Get<StatusBarPanel>("countPanel").Text);
			Assert.True(Pump(() => { Tick(); return Shown(grid) == "SELECT c"; }, 5000), Shown(grid));
			Call("SqlSmartFilterClickHandler", new MenuItem("Clear Smart SQL Filters"), EventArgs.Empty);
			AssertRows("gridSql", 4);
			Assert.True(Pump(() => { Tick(); return Shown(grid) == "SELECT a|UPDATE b|SELECT c|UPDATE d"; }, 5000), Shown(grid));
		}

		/// <summary>
		/// The query column of the SQL grid's data rows, as its painting reads them.
		/// </summary>
		private static string Shown(WindowGrid grid)
		{
			MethodInfo value = typeof(WindowGrid).GetMethod("GetCellValue", BindingFlags.Instance | BindingFlags.NonPublic);
			return string.Join("|", Enumerable.Range(1, grid.RowsCount - 1).Select(row => Convert.ToString(value.Invoke(grid, new object[] { new Position(row, 3) }))));
		}

		[Fact]
		public void ProjectsKeepTheirFiltersAndTheGraphAndConsoleToggle()
		{
			Project project = Module.ActiveProject;
			string path = System.IO.Path.Combine(Folder, "filters.apr");
			project.Path = path;
			project.SqlTraceSubstringFilter = "items";
			project.SqlTraceDurationFilter = 2.5;
			Click("saveProjectItem_Click");

			// New asks to save the changes first; the answer here is Yes.
			Click("newProjectItem_Click");
			Assert.NotSame(project, Module.ActiveProject);
			Assert.True((bool)Call("OpenProject", path));
			Assert.Equal("items", Module.ActiveProject.SqlTraceSubstringFilter);
			Assert.Equal(2.5, Module.ActiveProject.SqlTraceDurationFilter);
			Assert.Equal("Brareza Profiler - " + path, form.Text);

			Panel graph = Get<Panel>("graphPanel");
			Click("realTimeItem_Click");
			Assert.False(graph.Visible);
			Click("realTimeItem_Click");
			Assert.True(graph.Visible);

			// The console runs its own message loop: this thread does not pump while it shows.
			MenuItem consoleItem = Get<MenuItem>("consoleItem");
			Call("consoleItem_Click", form, EventArgs.Empty);
			Assert.True(consoleItem.Checked);
			Assert.True(ProfilerApplication.CurrentApplication.UIModule.DebugConsole.Visible);
			// Hidden, the console stays on its own thread, still showing the trace.
			Call("consoleItem_Click", form, EventArgs.Empty);
			Assert.False(consoleItem.Checked);
			Assert.False(ProfilerApplication.CurrentApplication.UIModule.DebugConsole.Visible);

			// Help > About is a modal box; the answerer closes it.
			Click("aboutItem_Click");
		}

		[Fact]
		public void RemoteStartStopAndShutdownAreActedOnByTheTimer()
		{
			ProfilerApplication application = ProfilerApplication.CurrentApplication;

			application.RequestStart();
			Tick();
			Assert.True(CodeProfilerService.ProfilerEnabledCode && SqlProfilerService.ProfilerEnabledSql);
			Assert.Equal("Profiling...", Get<StatusBarPanel>("statusPanel").Text);

			application.RequestStop();
			Tick();
			Assert.False(CodeProfilerService.ProfilerEnabledCode || SqlProfilerService.ProfilerEnabledSql);
			Assert.Equal("Ready.", Get<StatusBarPanel>("statusPanel").Text);

			application.RequestShutdown();
			Tick();
			Assert.True(Pump(() => form.IsDisposed || !form.Visible, 5000));
		}
	}
}
