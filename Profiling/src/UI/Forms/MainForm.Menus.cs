/*
 * Menu, toolbar, timer and find-box handlers for the main profiler window, most of which forward
 * to other form methods or to the current ProfilerApplication's UIModule and ProfilerModule. A
 * periodic timer tick resizes the SQL, code and GC virtual grids to each transform's row count
 * plus a header row and resyncs them. On every tenth tick it repaints a grid if its highlight
 * handler reported preliminary rows, and it then acts on the application's stop, start and
 * shutdown flags. The find text is compiled into one Regex, which the row-highlight handlers use
 * to paint matches yellow. A thread-pool search uses the same Regex to walk a transform row by
 * row, and it sends progress and the found position back to the UI thread through Invoke. A
 * leading '-' in the find text inverts matching everywhere, and TRACE is defined so that Trace
 * calls in this file are compiled in.
 */
#define TRACE

using System;
using System.IO;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Text.RegularExpressions;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Main form.
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
		#region Filters
		/// <summary>
		/// Copies the active project's code-trace filter settings and the code transform's
		/// ApplyTransform flag into locals, and lets CategoryFiltersForm.ViewFilters edit them by
		/// ref. The values are written back only when the dialog returns true, so cancelling leaves
		/// the project and transform untouched.
		/// </summary>
		private void EditCodeFilters()
		{
			// Without a code transform there is no ApplyTransform value to edit, so the dialog is
			// not shown at all.
			if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform == null)
				return;

			Project project = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;

			double minimumDuration = project.CodeTraceDurationFilter;
			bool captureTopLevel = project.CodeTraceCaptureTopLevel;
			bool applyTransform = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform;
			bool filterImplicit = project.CodeTraceFilterImplicit;
			bool filterTopLevel = project.CodeTraceFilterTopLevel;
			string[] filterAllow = project.CodeTraceAllowFilters;
			string[] filterDeny = project.CodeTraceDisallowFilters;

			// The passthrough filter is passed by value; only the ref arguments come back edited.
			bool result = CategoryFiltersForm.ViewFilters(this,
				ref filterAllow,
				ref filterDeny,
				ref applyTransform,
				ref filterImplicit,
				ref filterTopLevel,
				ref minimumDuration,
				ref captureTopLevel,
				ProfilerApplication.CurrentApplication.ProfilerModule.PassthroughFilter);

			if (result)
			{
				project.CodeTraceAllowFilters = filterAllow;
				project.CodeTraceDisallowFilters = filterDeny;
				project.CodeTraceFilterImplicit = filterImplicit;
				project.CodeTraceFilterTopLevel = filterTopLevel;
				project.CodeTraceDurationFilter = minimumDuration;
				project.CodeTraceCaptureTopLevel = captureTopLevel;

				// ApplyTransform is assigned only when its value actually changed, so an unchanged
				// dialog never touches the transform's setter.
				if (applyTransform != ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform)
				{
					ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform = applyTransform;
				}

				// The notification is sent only after every project property has been written, so
				// listeners see the complete new filter set; UpdateDisplay then refreshes the
				// form.
				ProfilerApplication.CurrentApplication.ProfilerModule.NotifyCodeFiltersChanged();

				this.UpdateDisplay();
			}
		}
		#endregion

		#region Import/Export Buffer
		/// <summary>
		/// Imports the buffer from disk.
		/// </summary>
		private void ImportBuffer()
		{
			// The object returned by StateSuspend.Suspend is disposed when the wizard returns or
			// throws.
			using (StateSuspend.Suspend(this))
			{
				ProfilerApplication.CurrentApplication.UIModule.ShowImportBufferWizard();
			}
		}

		/// <summary>
		/// Exports the buffer to disk.
		/// </summary>
		private void ExportBuffer()
		{
			using (StateSuspend.Suspend(this))
			{
				ProfilerApplication.CurrentApplication.UIModule.ShowExportBufferWizard();
			}
		}
		#endregion

		#region Designer Event Handlers

		#region File Menu
		private void importBufferItem_Click(object sender, EventArgs e)
		{
			ImportBuffer();
		}

		private void exportBufferItem_Click(object sender, EventArgs e)
		{
			ExportBuffer();
		}

		private void newProjectItem_Click(object sender, EventArgs e)
		{
			NewProject();
		}

		private void openProjectItem_Click(object sender, EventArgs e)
		{
			OpenProject();
		}

		private void saveProjectItem_Click(object sender, EventArgs e)
		{
			SaveProject();
		}

		private void saveProjectAsItem_Click(object sender, EventArgs e)
		{
			SaveProjectAs();
		}

		private void exitItem_Click(object sender, EventArgs e)
		{
			// Exiting is abandoned when PromptForSave returns false, so Application.Exit runs only
			// after the prompt lets it.
			if (!this.PromptForSave())
				return;

			Application.Exit();
		}
		#endregion

		#region Profiling Menu
		private void endItem_Click(object sender, EventArgs e)
		{
			EndProfiling();
		}

		private void startBothItem_Click(object sender, EventArgs e)
		{
			// Each start item passes a different combination of BeginProfiling's three flags: the
			// SQL item sets only the first, the code item only the second and the GC item only the
			// third. This item sets all three, and the perf item sets none.
			BeginProfiling(true, true, true);
		}

		private void startSqlItem_Click(object sender, EventArgs e)
		{
			BeginProfiling(true, false, false);
		}

		private void startCodeItem_Click(object sender, EventArgs e)
		{
			BeginProfiling(false, true, false);
		}

		private void startGCContextItem_Click(object sender, EventArgs e)
		{
			BeginProfiling(false, false, true);
		}

		private void startPerfItem_Click(object sender, EventArgs e)
		{
			BeginProfiling(false, false, false);
		}

		private void clearBothItem_Click(object sender, EventArgs e)
		{
			this.ClearTrace();
		}

		private void clearSqlItem_Click(object sender, EventArgs e)
		{
			this.ClearSqlTrace();
		}

		private void clearCodeItem_Click(object sender, EventArgs e)
		{
			this.ClearCodeTrace();
		}

		private void clearGCItem_Click(object sender, EventArgs e)
		{
			this.ClearGCTrace();
		}
		#endregion

		#region Filter Menu
		private void basicFilterItem_Click(object sender, EventArgs e)
		{
			this.EditBasicSqlFilters();
		}

		private void filterItem_Click(object sender, EventArgs e)
		{
			this.EditSqlFilters();
		}

		private void categoryFiltersItem_Click(object sender, EventArgs e)
		{
			this.EditCodeFilters();
		}

		private void wizardItem_Click(object sender, EventArgs e)
		{
			ProfilerApplication.CurrentApplication.UIModule.ShowConfigurationWizard(false, true);
		}
		#endregion

		#region Tools Menu
		/// <summary>
		/// Performance counters.
		/// </summary>
		private void countersItem_Click(object sender, EventArgs e)
		{
			// Performance counters can be edited only while a project is open.
			if (ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject == null)
				return;

			PerformanceCountersForm.EditPerformanceCounters(this);
		}

		private void importReportsItem_Click(object sender, EventArgs e)
		{
			this.ImportReports();
		}

		private void customQueryItem_Click(object sender, EventArgs e)
		{
			// The connections come from the profiler module and go to the custom query form. Any
			// exception from either step is written to the trace output and swallowed, so the user
			// sees no error.
			try
			{
				IDbConnection sqlConnection;
				IDbConnection analConnection;
				IDbConnection diagnosticConnection;
				ProfilerApplication.CurrentApplication.ProfilerModule.GetConnections(out sqlConnection, out analConnection, out diagnosticConnection);

				CustomQueryForm.CustomQuery(this, sqlConnection, analConnection, diagnosticConnection);
			}
			catch (Exception exception)
			{
				// This call is compiled in because TRACE is defined at the top of this file.
				Trace.WriteLine(exception.ToString());
			}
		}

		private void itemBrowserItem_Click(object sender, EventArgs e)
		{
			this.ShowItem(null);
		}

		private void activeQueriesItem_Click(object sender, EventArgs e)
		{
			this.ShowActiveQueries();
		}

		private void browseReportsItem_Click(object sender, EventArgs e)
		{
			this.BrowseReports();
		}

		private void openResultsItem_Click(object sender, EventArgs e)
		{
			// Each click creates a new report browser; Show is modeless, so the menu does not wait
			// for it.
			new ReportBrowserForm(this).Show();
		}

		private void chartItem_Click(object sender, EventArgs e)
		{
			this.ShowPerformanceChart();
		}
		#endregion

		#region Help Menu
		/// <summary>
		/// About.
		/// </summary>
		private void aboutItem_Click(object sender, EventArgs e)
		{
			AboutBox.Show("Brareza Profiler", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(),
				"Portions of this application are based on Firebird technology (www.firebirdsql.org).");
		}

		private void checkForUpdatesItem_Click(object sender, EventArgs e)
		{
			// The chained assignment flips the menu item's check mark and stores that same new
			// value in RegistrySettings.CheckForUpdates, so the two stay in step.
			RegistrySettings.CheckForUpdates = checkForUpdatesItem.Checked = !checkForUpdatesItem.Checked;
		}

		private void checkForUpdatesNowItem_Click(object sender, EventArgs e)
		{
			// The user gets a chance to save first, because a true result from CheckForUpdates
			// exits the application immediately.
			if (!this.PromptForSave())
				return;

			// Check for updates
			AutoUpdateModule autoUpdateModule = ProfilerApplication.CurrentApplication.AutoUpdateModule;
			if (autoUpdateModule.CheckForUpdates(false, true))
				Application.Exit();
		}
		#endregion

		#region Auto refresh timer
		/// <summary>
		/// Redraws the virtual grid to ensure that the rowcount is valid and requests
		/// an update of the trace display.
		/// </summary>
		private void refreshTimer_Tick(object sender, EventArgs e)
		{
			// The status panel shows zero for any grid whose data store is absent.
			int sqlRows = 0;
			int codeRows = 0;
			int gcRows = 0;

			SqlProfilerDataStore sqlStore = SqlProfilerService.PublishedService.DataStore;
			if (sqlStore == null)
			{
				// Without a data store the grid shrinks to just its header row. Redim is called
				// only when the size differs, so the grid is not rebuilt on every tick.
				if (gridSql.RowsCount != 1)
					gridSql.Redim(1, SqlColumns.Length);
			}
			else
			{
				// The grid needs one row per transform entry plus the header. For example, 250
				// entries give a 251-row grid and an sqlRows value of 250. A present store with a
				// null transform yields only the header row.
				int newsqlcount = (ProfilerApplication.CurrentApplication.UIModule.SqlTransform == null ? 0 : (int)ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Count) + 1;		// +1 for header row

				if (gridSql.RowsCount != newsqlcount)
					gridSql.Redim(newsqlcount, SqlColumns.Length);

				sqlRows = newsqlcount - 1;
				// sqlFilteredVersion is passed by ref, so ResyncGrid can update the form's stored
				// value from one tick to the next.
				ResyncGrid(gridSql, ProfilerApplication.CurrentApplication.UIModule.SqlTransform, ref sqlFilteredVersion);

				// The counter rises on every tick, but the flag is checked only when it reaches a
				// multiple of ten. A repaint happens only if a highlight handler saw a preliminary
				// row, and it resets the counter to zero. If the flag is clear, the counter keeps
				// climbing and the check repeats at 20, 30 and so on.
				if (++gridSqlUpdateCounter % 10 == 0)
				{
					if (sqlUpdateRequired)
					{
						// The flag is cleared before invalidating, so rows that are still
						// preliminary when they are redrawn set it again for the next check.
						sqlUpdateRequired = false;
						gridSql.InvalidateDataAndHighlighting();
						gridSqlUpdateCounter = 0;
					}
				}
			}

			// The code grid goes through the same resize, resync and throttled repaint steps as
			// the SQL grid, each with its own counter, flag and version.
			CodeProfilerDataStore codeStore = CodeProfilerService.PublishedService.DataStore;
			if (codeStore == null)
			{
				if (gridCode.RowsCount != 1)
					gridCode.Redim(1, CodeColumns.Length);
			}
			else
			{
				int newcodecount = (ProfilerApplication.CurrentApplication.UIModule.CodeTransform == null ? 0 : (int)ProfilerApplication.CurrentApplication.UIModule.CodeTransform.Count) + 1;		// +1 for header row

				if (gridCode.RowsCount != newcodecount)
					gridCode.Redim(newcodecount, CodeColumns.Length);

				codeRows = newcodecount - 1;
				ResyncGrid(gridCode, ProfilerApplication.CurrentApplication.UIModule.CodeTransform, ref codeFilteredVersion);

				if (++gridCodeUpdateCounter % 10 == 0)
				{
					if (codeUpdateRequired)
					{
						codeUpdateRequired = false;
						gridCode.InvalidateDataAndHighlighting();
						gridCodeUpdateCounter = 0;
					}
				}
			}

			// The GC grid follows the same steps, using gcColumns for its width.
			GCProfilerDataStore gcStore = GCProfilerService.PublishedService.DataStore;
			if (gcStore == null)
			{
				if (gridGC.RowsCount != 1)
					gridGC.Redim(1, gcColumns.Length);
			}
			else
			{
				int newgccount = (ProfilerApplication.CurrentApplication.UIModule.GCTransform == null ? 0 : (int)ProfilerApplication.CurrentApplication.UIModule.GCTransform.Count) + 1;		// +1 for header row

				if (gridGC.RowsCount != newgccount)
					gridGC.Redim(newgccount, gcColumns.Length);

				gcRows = newgccount - 1;
				ResyncGrid(gridGC, ProfilerApplication.CurrentApplication.UIModule.GCTransform, ref gcFilteredVersion);

				if (++gridGCUpdateCounter % 10 == 0)
				{
					if (gcUpdateRequired)
					{
						gcUpdateRequired = false;
						gridGC.InvalidateDataAndHighlighting();
						gridGCUpdateCounter = 0;
					}
				}
			}

			// The three visible row counts are shown in SQL/code/GC order, for example "250/0/12".
			countPanel.Text = sqlRows + "/" + codeRows + "/" + gcRows;

			ProfilerApplication app = ProfilerApplication.CurrentApplication;

			// The application's flags are polled here on the UI thread, so a request raised
			// elsewhere takes effect on the next tick. A stop is handled before a start, and
			// shutdown closes the form after both.
			if (app.StopFlag)
			{
				EndProfiling();
			}

			if (app.StartFlag)
			{
				BeginProfiling(true, true, true);
			}

			if (app.ShutdownFlag)
			{
				this.Close();
			}
		}
		#endregion

		#region Toolbar
		/// <summary>
		/// Responds to press events from any button in the main toolbar.
		/// </summary>
		private void toolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			// Buttons are matched by reference, and a button not listed does nothing. The start
			// button always requests all three capture kinds, as startBothItem does.
			if (e.Button == this.toolBarStart)
			{
				BeginProfiling(true, true, true);
			}
			else if (e.Button == this.toolBarStop)
			{
				EndProfiling();
			}
			else if (e.Button == this.toolBarFilters)
			{
				this.EditBasicSqlFilters();
			}
			else if (e.Button == this.toolBarNew)
			{
				NewProject();
			}
			else if (e.Button == this.toolBarOpen)
			{
				OpenProject();
			}
			else if (e.Button == this.toolBarSave)
			{
				SaveProject();
			}
			else if (e.Button == this.toolBarClear)
			{
				this.ClearTrace();
			}
			else if (e.Button == this.toolBarCategoryFilters)
			{
				this.EditCodeFilters();
			}
			else if (e.Button == this.toolBarSmartFilters)
			{
				this.ToggleSmartFilters(this.toolBarSmartFilters.Pushed);
			}
			else if (e.Button == this.toolBarBrowseReports)
			{
				this.BrowseReports();
			}
			else if (e.Button == this.toolBarItemBrowser)
			{
				this.ShowItem(null);
			}
			else if (e.Button == this.toolBarActiveQueries)
			{
				this.ShowActiveQueries();
			}
			else if (e.Button == this.toolBarCharting)
			{
				this.ShowPerformanceChart();
			}
		}
		#endregion

		#region Find and Highlight
		/// <summary>
		/// Handles a text change in the find box.
		/// </summary>
		private void findText_TextChanged(object sender, EventArgs e)
		{
			// Get the new find string
			this.findString = this.findText.Text;

			// Has it been cleared?
			if (this.findString.Length == 0)
			{
				// Clear any matches that are highlighted
				this.gridSql.ForeColor = SystemColors.ControlText;
				this.gridSql.HighlightForeColor = SystemColors.Control;		/* fake it out */
				this.gridSql.HighlightBackColor = Color.Empty;

				this.gridCode.ForeColor = SystemColors.ControlText;
				this.gridCode.HighlightForeColor = SystemColors.Control;		/* fake it out */
				this.gridCode.HighlightBackColor = Color.Empty;

				this.gridGC.ForeColor = SystemColors.ControlText;
				this.gridGC.HighlightForeColor = SystemColors.Control;		/* fake it out */
				this.gridGC.HighlightBackColor = Color.Empty;
			}
			else
			{
				// Need to highlight matches
				this.gridSql.ForeColor = SystemColors.ControlDark;
				// While a search string is set, ordinary text is dimmed to ControlDark and
				// highlighted rows use normal text on yellow, so matches stand out.
				this.gridSql.HighlightForeColor = SystemColors.ControlText;
				this.gridSql.HighlightBackColor = Color.Yellow;

				this.gridCode.ForeColor = SystemColors.ControlDark;
				this.gridCode.HighlightForeColor = SystemColors.ControlText;
				this.gridCode.HighlightBackColor = Color.Yellow;

				this.gridGC.ForeColor = SystemColors.ControlDark;
				this.gridGC.HighlightForeColor = SystemColors.ControlText;
				this.gridGC.HighlightBackColor = Color.Yellow;
			}

			// Get and compile the regular expression for this search
			this.CompileRegex();

			// Redraw the screen now
			this.gridSql.InvalidateHighlighting();
			this.gridCode.InvalidateHighlighting();
			this.gridGC.InvalidateHighlighting();

			// Highlight the matching code block nodes
			if (this.gridTabs.SelectedTab == this.tabCode)
			{
				// Code block nodes are highlighted again only when the code tab is the one
				// showing.
				this.HighlightCodeBlockNodes();
			}

			// Cancel any find-next thread that is running so we can pick up new changes
			this.asyncFindCancel = true;
		}

		/// <summary>
		/// Builds findRegexCompiled from findString with one leading '-' removed, since callers
		/// read that '-' as "invert the match". In plain mode the text is escaped, so characters
		/// such as '.' or '(' match literally. If only "-" was typed, the remainder is empty and no
		/// regex is kept, which makes highlighting and the find buttons do nothing. In regex mode
		/// the box turns pale green when the pattern compiles and pale red when it does not, and
		/// false is returned only in that failure case.
		/// </summary>
		private bool CompileRegex()
		{
			string regexText = this.findString;
			if (regexText.StartsWith("-"))
				regexText = regexText.Substring(1);

			if (this.findRegex == false)
			{
				// Escape string
				if (regexText != null && regexText.Length > 0)
					this.findRegexCompiled = new Regex(Regex.Escape(regexText),
						this.findMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
				else
					this.findRegexCompiled = null;

				// Valid
				this.findText.BackColor = SystemColors.Window;
				// Plain mode always resets the box to the normal window colour, because an escaped
				// pattern cannot be invalid.
				return true;
			}

			// Attempt to compile regex
			try
			{
				this.findRegexCompiled = new Regex(regexText,
					this.findMatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);

				// Valid
				this.findText.BackColor = Color.FromArgb(225, 255, 225);
				return true;
			}
			catch
			{
				// Invalid
				this.findText.BackColor = Color.FromArgb(255, 225, 225);
				return false;
			}
		}

		/// <summary>
		/// Performs a find.
		/// </summary>
		/// <param name="state">A tuple of type 'Regex', 'String', 'Int32', 'Boolean', and 'WindowGrid'.</param>
		private void AsyncFind(object state)
		{
			// This method runs on a thread-pool thread. The delegate is created before the try, so
			// the finally block can always report completion through it.
			SetSearchProgressDelegate mysetsearchprogress = new SetSearchProgressDelegate(SetSearchProgress);

			try
			{
				// The arguments arrive as the object[] built by findNext_Click or
				// findPrevious_Click: regex, find text, start row, direction and grid. The
				// transform is then chosen by comparing the grid reference.
				object[] args = (object[])state;

				Regex regexCompiled = (Regex)args[0];
				string findText = (string)args[1];
				int startRow = (int)args[2];
				bool forward = (bool)args[3];
				WindowGrid targetGrid = (WindowGrid)args[4];

				IProfilerDataStore transform;
				if (targetGrid == gridSql)
					transform = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;
				else if (targetGrid == gridCode)
					transform = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;
				else if (targetGrid == gridGC)
					transform = ProfilerApplication.CurrentApplication.UIModule.GCTransform;
				else
					return;

				if (transform == null)
					return;

				// startRow is a data row index (the grid row minus the header), and the search
				// begins one row past it in the chosen direction, so the focused row itself is not
				// tested again. For example, focus on grid row 5 gives a startRow of 4 and a
				// forward search from data row 5. If that first step leaves the transform's range,
				// nothing is searched.
				startRow += forward ? +1 : -1;
				if (startRow < 0 || startRow >= transform.Count)
					return;

				int lastProgress = 0;
				int progress = 0;
				// The denominator is the number of rows left in the search direction, and progress
				// is reported every progressNumerator rows, about once per percent. For example,
				// 5000 remaining rows give a report every 50 rows, while fewer than 100 rows give
				// a step of 1.
				int progressDenominator = forward ? (int)transform.Count - startRow : startRow;
				int progressNumerator = progressDenominator / 100;
				if (progressNumerator == 0)
					progressNumerator = 1;

				// A leading '-' inverts the test, so a row counts as found when none of its
				// columns match.
				bool matchFalse = findText.StartsWith("-");

				// Locate the next result that matches the filters
				for (int row = startRow; row < transform.Count && row >= 0; row += forward ? +1 : -1)
				{
					// Abort search?
					if (this.asyncFindCancel)
						break;

					// Grab the next row
					ProfilerData data = transform.Retrieve(row);
					// asyncFindCancel is checked before each row is retrieved, so editing the find
					// text stops the search at the next row. A null row ends the search without a
					// result.
					if (data == null)
						return;

					// retVal starts at matchFalse. With inversion, a row counts as found unless
					// some column matches; without it, only a matching column makes it found. The
					// loop reads ColumnsCount + 1 values from the grid's virtual store, indices 0
					// to ColumnsCount.
					bool retVal = matchFalse;
					for (int i = 0; i < targetGrid.ColumnsCount + 1; i++)
					{
						string valueText;
						if (targetGrid == gridSql)
							valueText = sqlVirtualStore.GetValue((SqlProfilerData)data, i).ToString();
						else if (targetGrid == gridCode)
							valueText = codeVirtualStore.GetValue((CodeProfilerData)data, i).ToString();
						else if (targetGrid == gridGC)
							valueText = gcVirtualStore.GetValue((GCProfilerData)data, i).ToString();
						else
							return;

						if (valueText == null)
							continue;

						bool matchOK = regexCompiled.Match(valueText).Success;
						if (matchOK)
						{
							if (matchFalse)
							{
								retVal = false;
								break;
							}
							else
							{
								retVal = true;
								break;
							}
						}
					}

					if (retVal == true)
					{
						// Found a match here, so select the node and return
						SetPositionDelegate mysetposition = new SetPositionDelegate(SetPosition);
						// The data row is turned back into a grid row by adding one for the
						// header. SetPosition runs on the UI thread through the blocking Invoke,
						// since the grid belongs to that thread.
						object[] args2 = {row + 1, targetGrid};
						Invoke(mysetposition, args2);
						return;
					}

					// Only update progress after the user-indicated threshold
					progress++;
					// Invoke blocks the search until the status panel has been updated.
					if (progress >= lastProgress + progressNumerator)
					{
						object[] args3 = {progress, progressDenominator};
						Invoke(mysetsearchprogress, args3);
						lastProgress = progress;
					}
				}
			}
			finally
			{
				// No longer searching
				this.asyncFindActive = false;

				// asyncFindActive is cleared in finally, so a new find can start after a match, a
				// cancellation, an exhausted range or an exception. The (-1, -1) call tells
				// SetSearchProgress that the search has ended.
				object[] args3 = {-1, -1};
				Invoke(mysetsearchprogress, args3);
			}
		}

		/// <summary>
		/// Sets the currently highlighted row.
		/// </summary>
		private void SetPosition(int row, WindowGrid targetGrid)
		{
			// row is a grid row that includes the header, and it is ignored unless it lies below
			// the fixed rows and inside CompleteRange. The matching tab is selected before
			// focusing so the grid is on screen, and any exception along the way is swallowed.
			try
			{
				// Get the valid range
				Brareza.Diagnostics.SourceGrid.Range completeRange = targetGrid.CompleteRange;

				// Is it in bounds?
				if (row >= targetGrid.FixedRows && row >= completeRange.Start.Row && row <= completeRange.End.Row)
				{
					// Switch to the correct tab
					if (targetGrid == gridCode)
						gridTabs.SelectedTab = this.tabCode;
					else if (targetGrid == gridSql)
						gridTabs.SelectedTab = this.tabSql;
					else if (targetGrid == gridGC)
						gridTabs.SelectedTab = this.tabGC;

					// Make sure the row is visible
					targetGrid.Selection.Focus(new Brareza.Diagnostics.SourceGrid.Position(row, 0));
				}
			}
			catch
			{
				// Don't care about errors
			}
		}

		/// <summary>
		/// Updates the progress display.
		/// </summary>
		private void SetSearchProgress(int row, int totalRows)
		{
			// Update the progress display
			if (row >= 0)
			{
				// Get the status as a percentage
				if (totalRows == 0)
					return;
				// For example, row 50 of 5000 gives 1.00 and shows "Searching: 1.00%"; the "f"
				// format uses the culture's default number of decimals.
				float progress = (float)row / totalRows * 100.0f;
				statusPanel.Text = "Searching: " + progress.ToString("f") + "%";
			}
			else
			{
				// A negative row is AsyncFind's end-of-search signal, and UpdateDisplay replaces
				// the progress text.
				UpdateDisplay();
			}
		}

		/// <summary>
		/// Finds the next item that matches.
		/// </summary>
		private void findNext_Click(object sender, EventArgs e)
		{
			// No search starts without find text or a compiled regex, or while an earlier search
			// is still running.
			if (this.findString == null)
				return;
			if (this.findString.Length == 0)
				return;
			if (this.findRegexCompiled == null)
				return;
			if (this.asyncFindActive)
				return;

			// Signal a new find operation
			this.asyncFindActive = true;
			// Both flags are set on the UI thread before queuing, so a second click cannot start a
			// parallel search and any cancel left over from an earlier edit is cleared.
			this.asyncFindCancel = false;

			// Set the current find start position
			WindowGrid targetGrid;
			if (this.gridTabs.SelectedTab == this.tabSql)
				targetGrid = this.gridSql;
			else if (this.gridTabs.SelectedTab == this.tabCode)
				targetGrid = this.gridCode;
			else if (this.gridTabs.SelectedTab == this.tabGC)
				targetGrid = this.gridGC;
			else
				return;

			int startRow;
			if (targetGrid.Selection.Count > 0)
			{
				Brareza.Diagnostics.SourceGrid.Position position = targetGrid.Selection.FocusPosition;
				// The focused grid row minus the header row is the data index that AsyncFind steps
				// away from; with no selection, 0 is used.
				startRow = position.Row - 1;
			}
			else
			{
				startRow = 0;
			}

			// And finally start the find
			ThreadPool.QueueUserWorkItem(new WaitCallback(AsyncFind), new object[] {this.findRegexCompiled, this.findString, startRow, true, targetGrid});
		}

		/// <summary>
		/// Finds the previous item that matches.
		/// </summary>
		private void findPrevious_Click(object sender, EventArgs e)
		{
			// This method matches findNext_Click except for the direction argument false, which
			// makes AsyncFind step backwards.
			if (this.findString == null)
				return;
			if (this.findString.Length == 0)
				return;
			if (this.findRegexCompiled == null)
				return;
			if (this.asyncFindActive)
				return;

			// Signal a new find operation
			this.asyncFindActive = true;
			this.asyncFindCancel = false;

			// Set the current find start position
			WindowGrid targetGrid;
			if (this.gridTabs.SelectedTab == this.tabSql)
				targetGrid = this.gridSql;
			else if (this.gridTabs.SelectedTab == this.tabCode)
				targetGrid = this.gridCode;
			else if (this.gridTabs.SelectedTab == this.tabGC)
				targetGrid = this.gridGC;
			else
				return;

			int startRow;
			if (targetGrid.Selection.Count > 0)
			{
				Brareza.Diagnostics.SourceGrid.Position position = targetGrid.Selection.FocusPosition;
				startRow = position.Row - 1;
			}
			else
			{
				startRow = 0;
			}

			// And finally start the find
			ThreadPool.QueueUserWorkItem(new WaitCallback(AsyncFind), new object[] {this.findRegexCompiled, this.findString, startRow, false, targetGrid});
		}

		/// <summary>
		/// Handles a change of the 'Case' checkbox.
		/// </summary>
		private void caseCheck_CheckedChanged(object sender, EventArgs e)
		{
			// The regex is recompiled with the new case option, which also updates the find box
			// colour, and then highlights are redrawn in all three grids.
			this.findMatchCase = this.caseCheck.Checked;
			this.CompileRegex();

			// Redraw
			this.gridSql.InvalidateHighlighting();
			this.gridCode.InvalidateHighlighting();
			this.gridGC.InvalidateHighlighting();
		}

		/// <summary>
		/// Handles a change of the 'Regex' checkbox.
		/// </summary>
		private void regexCheck_CheckedChanged(object sender, EventArgs e)
		{
			// Switching between escaped and raw regex mode needs a recompile, and the new pattern
			// may be invalid, which turns the box red.
			this.findRegex = this.regexCheck.Checked;
			this.CompileRegex();

			// Redraw
			this.gridSql.InvalidateHighlighting();
			this.gridCode.InvalidateHighlighting();
			this.gridGC.InvalidateHighlighting();
		}

		/// <summary>
		/// Handles rendering rows in the SQL grid in different highlight styles.
		/// </summary>
		private void gridSql_GetRowHighlight(object sender, GetRowHighlightEventArgs e)
		{
			// Highlighting is decided per row at paint time. e.RowIndex minus the header row
			// indexes the SQL transform, and only CombinedSqlProfilingEvent rows get any styling.
			int row = e.RowIndex - 1;

			IProfilerDataStore dataStore = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;
			if (dataStore == null) return;

			CombinedSqlProfilingEvent combinedSqlProfilingEvent = dataStore.Retrieve(row) as CombinedSqlProfilingEvent;
			if (combinedSqlProfilingEvent == null) return;

			// Set color, default = none
			Color foreColor = Color.Empty;
			Color backColor = Color.Empty;

			// Check if event was an error
			bool isError = combinedSqlProfilingEvent.IsError;

			// Check if event is preliminary
			bool isPreliminary = (combinedSqlProfilingEvent.Duration == 0.0);

			// If the event is still preliminary, it will need to be updated
			sqlUpdateRequired |= isPreliminary;

			// Get list of filters
			IFilter[] filters = SqlProfilerService.PublishedService.Filters;

			// Check duration filter
			if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.DurationFilter != -1 && combinedSqlProfilingEvent.Duration < ProfilerApplication.CurrentApplication.UIModule.SqlTransform.DurationFilter)
			{
				// A row shorter than the transform's duration filter, where -1 means no filter,
				// takes the event's highlight colours, which are the same ones a denying filter
				// uses.
				foreColor = e.HighlightForeColor;
				backColor = e.HighlightBackColor;
			}

			// Check custom substring filter
			if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.SubstringFilter != null)
			{
				// The substring filter uses a case-sensitive IndexOf across all columns, and a row
				// where no column contains it gets the filtered colours.
				bool matchOK = false;
				string findText = ProfilerApplication.CurrentApplication.UIModule.SqlTransform.SubstringFilter;

				for (int i = 0; i < SqlColumns.Length + 1; i++)
				{
					string valueText = sqlVirtualStore.GetValue(combinedSqlProfilingEvent, i).ToString();
					if (valueText.IndexOf(findText) != -1)
					{
						matchOK = true;
						break;
					}
				}

				if (matchOK == false)
				{
					foreColor = e.HighlightForeColor;
					backColor = e.HighlightBackColor;
				}
			}

			// Check active filters
			if (filters != null && filters.Length > 0)
			{
				// Filters are tried in order, and the first Allow or Deny result decides. Allow
				// stops the loop but keeps any colours set by the earlier duration or substring
				// checks, while Deny applies the filtered colours.
				foreach (IFilter filter in filters)
				{
					FilterMatch result = filter.IsMatch(combinedSqlProfilingEvent);
					if (result == FilterMatch.Allow)
						break;

					if (result == FilterMatch.Deny)
					{
						foreColor = e.HighlightForeColor;
						backColor = e.HighlightBackColor;
						break;
					}
				}
			}

			// Red for errors and green for preliminary rows are used only when nothing earlier
			// chose a text colour, and an error takes precedence over preliminary.
			if (isError && foreColor == Color.Empty)
				foreColor = Color.Red;

			if (isPreliminary && foreColor == Color.Empty)
				foreColor = Color.Green;

			// Check if find string is set
			if (this.findString != null && this.findString.Length > 0 && this.findRegexCompiled != null)
			{
				// The find test mirrors AsyncFind: the background turns yellow when any column
				// matches or, with a leading '-', when none does. This overrides any filtered
				// background.
				bool matchFalse = this.findString.StartsWith("-");
				bool matchOK = false;

				// Iterate over columns, testing for a match
				for (int i = 0; i < SqlColumns.Length + 1; i++)
				{
					string valueText = sqlVirtualStore.GetValue(combinedSqlProfilingEvent, i).ToString();
					bool matchRegex = this.findRegexCompiled.Match(valueText).Success;

					if (matchRegex)
					{
						matchOK = true;
						break;
					}
				}

				if (matchFalse ? !matchOK : matchOK)
					backColor = Color.Yellow;
			}

			// A row with no other background is tinted by its transaction ID. The low three bytes
			// of the string's hash give red, green and blue at alpha 128; for example, hash
			// 0x00123456 gives (18, 52, 86). Rows of the same transaction therefore share a tint.
			if (backColor == Color.Empty)
			{
				// Check for a transaction ID
				string transactionId = combinedSqlProfilingEvent.TransactionID;
				if (transactionId != null && transactionId.Length > 0)
				{
					int hashcode = transactionId.GetHashCode();
					// Set the color to be based on the transaction ID
					backColor = Color.FromArgb(128, (hashcode >> 16) & 255, (hashcode >> 8) & 255, hashcode & 255);
				}
			}

			// IsHighlighted is set only when some colour was chosen; otherwise the row draws
			// normally.
			if (foreColor != Color.Empty || backColor != Color.Empty)
			{
				e.HighlightForeColor = foreColor;
				e.HighlightBackColor = backColor;
				e.IsHighlighted = true;
			}
		}

		/// <summary>
		/// Handles rendering rows in the code grid in different highlight styles.
		/// </summary>
		private void gridCode_GetRowHighlight(object sender, GetRowHighlightEventArgs e)
		{
			// Applies the same per-row scheme to the code grid, except that any CodeProfilerData
			// row is styled and there are no duration or substring checks. Only
			// CombinedCodeProfilingEvent rows can count as preliminary or as exception rows.
			IProfilerDataStore dataStore = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;
			if (dataStore == null)
				return;

			int row = e.RowIndex - 1;
			CodeProfilerData codeProfilerData = dataStore.Retrieve(row) as CodeProfilerData;
			if (codeProfilerData == null)
				return;

			CombinedCodeProfilingEvent combinedCodeProfilingEvent = codeProfilerData as CombinedCodeProfilingEvent;

			// Set color, default = none
			Color foreColor = Color.Empty;
			Color backColor = Color.Empty;

			// Check if event is preliminary
			bool isPreliminary = (combinedCodeProfilingEvent != null && combinedCodeProfilingEvent.Duration == 0.0);

			// If the event is still preliminary, it will need to be updated
			codeUpdateRequired |= isPreliminary;

			// Get list of filters
			IFilter[] filters = CodeProfilerService.PublishedService.Filters;

			// Check filters
			if (filters != null && filters.Length > 0)
			{
				foreach (IFilter filter in filters)
				{
					FilterMatch result = filter.IsMatch(codeProfilerData);
					if (result == FilterMatch.Allow)
						break;

					if (result == FilterMatch.Deny)
					{
						foreColor = e.HighlightForeColor;
						backColor = e.HighlightBackColor;
						break;
					}
				}

				// Unlike the SQL grid, preliminary code rows are only coloured green inside the
				// filter branch.
				if (isPreliminary && foreColor == Color.Empty)
					foreColor = Color.Green;
			}

			// Check if find string is set
			if (this.findString != null && this.findString.Length > 0 && this.findRegexCompiled != null)
			{
				bool matchFalse = this.findString.StartsWith("-");
				bool matchOK = false;

				// Iterate over columns, testing for a match
				for (int i = 0; i < CodeColumns.Length + 1; i++)
				{
					string valueText = codeVirtualStore.GetValue(codeProfilerData, i).ToString();
					bool matchRegex = this.findRegexCompiled.Match(valueText).Success;

					if (matchRegex)
					{
						matchOK = true;
						break;
					}
				}
				
				if (matchFalse ? !matchOK : matchOK)
					backColor = Color.Yellow;
			}

			// Check for exception event
			if (combinedCodeProfilingEvent != null)
			{
				if (foreColor == Color.Empty)
				{
					// A row is an exception row when "exceptionCode: " appears at the very start
					// of Parameters or right after a CR or LF, so the marker must begin a line.
					// For example, "a\nexceptionCode: 5" turns red but "xexceptionCode: 5" does
					// not. Only the first occurrence is checked, and a colour already set by a
					// filter is kept.
					string parameters = combinedCodeProfilingEvent.Parameters;
					int pos = parameters.IndexOf("exceptionCode: ");
					if (pos == 0)
					{
						foreColor = Color.Red;
					}
					else if (pos >= 0)
					{
						if (parameters[pos - 1] == '\r' || parameters[pos - 1] == '\n')
							foreColor = Color.Red;
					}
				}
			}

			if (foreColor != Color.Empty || backColor != Color.Empty)
			{
				e.HighlightForeColor = foreColor;
				e.HighlightBackColor = backColor;
				e.IsHighlighted = true;
			}
		}
		#endregion 

		#endregion
	}
}
