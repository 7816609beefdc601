/*
 * Implements the main form's command handlers for reports, project files, trace clearing, starting
 * and stopping profiling, and GUID lookup in SQL text. Report, chart, item-browser and
 * active-query commands run only when the code store is a SqlServerDataStoreCode and the SQL store
 * is a SqlServerDataStoreSql; BuildReportsMenu applies the same test to enable or disable the
 * toolbar buttons. Project commands go through PromptForSave, then call the ProfilerModule, then
 * UpdateDisplay, which derives menu and toolbar states from the active project and the
 * profilingActive flag. Each Clear method runs twice: on the UI thread it confirms with the user
 * and hands itself to WaitForm.Invoke, and in the call where InvokeRequired is true it empties the
 * data.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Data;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

using FirebirdSql.Data.FirebirdClient;

using Brareza.Diagnostics.UI.Forms;

using Brareza.Profiling.Reporting;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Main UI form for the profiler.
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Switches the detail area between three layouts: the SQL tab shows the SQL text, the
		/// find-code-block button and the GUID lookup checkbox; the code tab shows the code block
		/// tree, its panel and the parent button, and reapplies node highlighting; the GC tab shows
		/// the SQL text beside the reflection tree. Any other tab leaves visibility as it was.
		/// </summary>
		private void gridTabs_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (gridTabs.SelectedTab == tabSql)
			{
				sqlText.Visible = true;
				codeBlockTree.Visible = false;

				buttonFindCodeBlock.Visible = true;
				buttonParent.Visible = false;
				codeTreePanel.Visible = false;

				lookupGuidsCheck.Enabled = true;
				lookupGuidsCheck.Visible = true;

				reflectionTree.Visible = false;
			}
			else if (gridTabs.SelectedTab == tabCode)
			{
				codeBlockTree.Visible = true;
				sqlText.Visible = false;

				buttonFindCodeBlock.Visible = false;
				buttonParent.Visible = true;
				codeTreePanel.Visible = true;

				lookupGuidsCheck.Enabled = false;
				lookupGuidsCheck.Visible = false;

				reflectionTree.Visible = false;

				// Highlighting is recomputed each time the code tab is shown, so the tree reflects
				// the current selection rather than the one made before the switch.
				HighlightCodeBlockNodes();
			}
			else if (gridTabs.SelectedTab == tabGC)
			{
				sqlText.Visible = true;
				codeBlockTree.Visible = false;

				buttonFindCodeBlock.Visible = false;
				buttonParent.Visible = false;
				codeTreePanel.Visible = false;

				lookupGuidsCheck.Enabled = false;
				lookupGuidsCheck.Visible = false;

				reflectionTree.Visible = true;
			}
		}

		private void menuItemHtmlReports_Click(object sender, System.EventArgs e)
		{
			RunPerformanceReport();
		}

		/// <summary>
		/// Each report, chart and browser command below is gated on both stores being the SQL
		/// Server types; with any other store combination the call does nothing and shows no
		/// message.
		/// </summary>
		private void RunPerformanceReport()
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				// The leading "$" path names a report in the repository's standard folder tree,
				// resolved by UIModule.RunReport.
				ProfilerApplication.CurrentApplication.UIModule.RunReport("$\\Standard\\Code\\Performance Report");
			}
		}

		private void RunExecutiveSummaryReport()
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				ProfilerApplication.CurrentApplication.UIModule.RunReport("$\\Standard\\Executive Summary Report");
			}
		}

		private void ShowPerformanceChart()
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				// The chart is built inside a StateSuspend scope, which is disposed when the chart
				// call returns or throws.
				using (StateSuspend.Suspend(this))
				{
					EventChartForm.ChartEvents(this, CodeProfilerService.PublishedService.DataStore, SqlProfilerService.PublishedService.DataStore);
				}
			}
		}

		/// <summary>
		/// Opens the report selection dialog against the three database connections supplied by the
		/// profiler module, passing a BatchMode entry in the arguments table.
		/// </summary>
		private void BrowseReports()
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				IDbConnection code;
				IDbConnection sql;
				IDbConnection sqlTrace;

				ProfilerApplication.CurrentApplication.ProfilerModule.GetConnections(
				 out code,
				 out sql,
				 out sqlTrace);

				System.Collections.Hashtable arguments = new System.Collections.Hashtable();
				arguments["BatchMode"] = "BatchMode";

				Brareza.Profiling.UI.Forms.SelectReportForm.RunReport(this, 
					ProfilerApplication.CurrentApplication.ReportsModule.Repository,
					code,
					sql,
					sqlTrace,
					arguments);
				// The menu is rebuilt after the dialog closes so it matches the repository as it
				// then stands.
				this.BuildReportsMenu();
			}
		}

		/// <summary>
		/// Keeps a single item browser window: it is created again only when none exists or the
		/// previous one has been closed and disposed, otherwise the open window fetches the new
		/// item.
		/// </summary>
		private void ShowItem(string item)
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				if (itemBrowser == null || itemBrowser.IsDisposed)
				{
					itemBrowser = new Brareza.Diagnostics.UI.Forms.ItemBrowser(item);
					itemBrowser.Show();
				}
				else
				{
					itemBrowser.FetchItem(item);
				}
			}
		}

		/// <summary>
		/// Fills a menu from one repository folder, recursively: reports come first, then a
		/// separator when subfolders exist, then one submenu per subfolder. Items are inserted from
		/// index 0 so they land above anything already in the menu. Returns true if any report
		/// exists anywhere in the subtree; empty subfolders still get a submenu.
		/// </summary>
		private bool ScanReportFolder(MenuItem container, ReportFolder containerFolder)
		{
			int subItem = 0;
			bool foundReports = false;
			if (containerFolder.Reports.Count > 0)
			{
				foundReports = true;
				foreach (IReport report in containerFolder.Reports)
				{
					MenuItem reportItem = new MenuItem(report.Name);
					reportItem.Click += ReportClickHandler.GetClickHandler(this, report);
					container.MenuItems.Add(subItem++, reportItem);
				}
				if (containerFolder.Folders.Count > 0)
				{
					container.MenuItems.Add(subItem++, new MenuItem("-"));
				}
			}
			foreach (ReportFolder childFolder in containerFolder.Folders)
			{
				MenuItem childItem = new MenuItem(childFolder.Name);
				container.MenuItems.Add(subItem++, childItem);
				// The OR keeps the result true once any descendant folder yields a report.
				foundReports |= ScanReportFolder(childItem, childFolder);
			}
			return foundReports;
		}

		/// <summary>
		/// Initializes the reports menu.
		/// </summary>
		protected virtual void InitializeReports()
		{
			this.BuildReportsMenu();
		}

		/// <summary>
		/// Initializes the reports menu.
		/// </summary>
		protected virtual void BuildReportsMenu()
		{
			// Removes every item above noReportsItem, i.e. the entries from the previous build. If
			// noReportsItem sits at index 3, ct starts at 2 and items 2, 1, 0 are removed; entries
			// below it are kept. If it is not found, IndexOf gives -1, ct is -2, and nothing is
			// removed.
			int ct = this.reportsMenu.MenuItems.IndexOf(this.noReportsItem) - 1;
			while (ct >= 0)
			{
				this.reportsMenu.MenuItems.RemoveAt(ct--);
			}
			bool foundReports = this.ScanReportFolder(this.reportsMenu, ProfilerApplication.CurrentApplication.ReportsModule.Repository.RootFolder);

			// The placeholder shows only when the whole repository tree holds no report.
			noReportsItem.Visible = (foundReports == false);

			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				this.toolBarActiveQueries.Enabled = true;
				this.toolBarBrowseReports.Enabled = true;
				this.toolBarCharting.Enabled = true;
				this.toolBarItemBrowser.Enabled = true;
			}
			else
			{
				// With non-SQL Server stores every entry in the reports menu is disabled, the
				// placeholder and the entries just added included.
				foreach (MenuItem item in this.reportsMenu.MenuItems)
				{
					item.Enabled = false;
				}
				this.toolBarActiveQueries.Enabled = false;
				this.toolBarBrowseReports.Enabled = false;
				this.toolBarCharting.Enabled = false;
				this.toolBarItemBrowser.Enabled = false;
			}
		}

		/// <summary>
		/// Displays a dialog for importing report packs.
		/// </summary>
		protected virtual void ImportReports()
		{
			// A cancelled file dialog leaves the repository and the menu untouched.
			if (this.openReportPack.ShowDialog(this) != DialogResult.OK)
			{
				return;
			}
			string path = this.openReportPack.FileName;
			try
			{
				ProfilerApplication.CurrentApplication.ReportsModule.ImportReports(path);
				// The menu is rebuilt only after a successful import; on failure the error is
				// traced and reported, and the menu keeps its earlier contents.
				this.BuildReportsMenu();
			}
			catch (Exception err)
			{
				System.Diagnostics.Trace.WriteLine(err.ToString());
				MessageBox.Show(
					this, 
					"Unable to import the specified report pack.", 
					this.Text, MessageBoxButtons.OK, 
					MessageBoxIcon.Error);
			}
		}

		private void ShowActiveQueries()
		{
			if (ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql)
			{
				SqlProfilerService service = SqlProfilerService.PublishedService;
				// The published SQL service can be null; the window is then not opened.
				if (service == null) return;
				ActiveQueriesForm.ShowActiveQueries(this, service);
			}
		}

		#region Project operations
		/// <summary>
		/// OnClosing implementation.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			// A false answer from PromptForSave means the user cancelled or saving failed, so the
			// form stays open.
			if (!PromptForSave())
			{
				e.Cancel = true;
				return;
			}
			base.OnClosing (e);
		}

		/// <summary>
		/// Returns true when the caller may go on and discard the active project. A project whose
		/// path ends with "Default.apr" is saved without asking. Otherwise Yes saves and continues
		/// only if the save succeeds, No continues without saving, and Cancel stops. With no active
		/// project it returns true.
		/// </summary>
		private bool PromptForSave()
		{
			Project project = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;
			if (project != null)
			{
				if (project.Path.EndsWith("Default.apr"))
				{
					return SaveProject();
				}
				else
				{
					DialogResult result= MessageBox.Show(this, "Save changes to the active project?", "Brareza Profiler", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					if (result == DialogResult.Yes)
					{
						if (!SaveProject()) return false;
					}
					else if (result == DialogResult.Cancel)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Creates a new project.
		/// </summary>
		protected virtual bool NewProject()
		{
			// The save prompt comes before the module replaces the active project, so unsaved
			// changes can still be kept or the command cancelled.
			if (!PromptForSave())
			{
				return false;
			}
			ProfilerApplication.CurrentApplication.ProfilerModule.NewProject();
			UpdateDisplay();
			return true;
		}

		/// <summary>
		/// Opens a project.
		/// </summary>
		/// <param name="projectFile">Project file to open.</param>
		protected virtual bool OpenProject(string projectFile)
		{
			// Loads without prompting to save; the parameterless overload does the prompting
			// before it calls this one.
			if (!ProfilerApplication.CurrentApplication.ProfilerModule.LoadProject(projectFile))
			{
				MessageBox.Show(this, "Failed to open project.", "Brareza Profiler", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			UpdateDisplay();
			return true;
		}

		/// <summary>
		/// Prompts for and opens a project.
		/// </summary>
		protected virtual bool OpenProject()
		{
			if (!PromptForSave())
			{
				return false;
			}
			// Cancelling the file dialog returns false, but any save already made during the
			// prompt stays in place.
			if (openProjectDialog.ShowDialog(this) != DialogResult.OK)
			{
				return false;
			}
			string projectFile = openProjectDialog.FileName;
			return OpenProject(projectFile);
		}

		/// <summary>
		/// Saves the current project.
		/// </summary>
		/// <returns>True if the save succeeded, false if it failed.</returns>
		protected virtual bool SaveProject()
		{
			ProfilerModule module = ProfilerApplication.CurrentApplication.ProfilerModule;
			Project project = module.ActiveProject;
			if (project == null)
			{
				return false;
			}
			string path = project.Path;
			// A project with no path yet is routed to SaveProjectAs, which asks for one.
			if (path == null || path.Length == 0)
			{
				return SaveProjectAs();
			}
			// The live performance counter settings of each published service are copied into the
			// project before writing, so the saved file carries them; a service that is not
			// published leaves the project's value unchanged.
			CodeProfilerService codeService = CodeProfilerService.PublishedService;
			if (codeService != null)
			{
				project.CodePerformanceCounters = codeService.PerformanceCounters;
			}
			SqlProfilerService sqlService = SqlProfilerService.PublishedService;
			if (sqlService != null)
			{
				project.SqlPerformanceCounters = sqlService.PerformanceCounters;
			}
			if (!module.SaveProject())
			{
				MessageBox.Show(this, "Failed to save project.", "Brareza Profiler", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			UpdateDisplay();
			return true;
		}

		/// <summary>
		/// Prompts for the path of the current project and then saves it.
		/// </summary>
		/// <returns>True if the save succeeded, false if it failed.</returns>
		protected virtual bool SaveProjectAs()
		{
			ProfilerModule module = ProfilerApplication.CurrentApplication.ProfilerModule;
			Project project = module.ActiveProject;
			if (project == null)
			{
				return false;
			}
			string path = project.Path;
			// The dialog opens on the project's current path, so Save As suggests the existing
			// file name.
			saveProjectDialog.FileName = path;
			if (saveProjectDialog.ShowDialog (this) != DialogResult.OK)
			{
				return false;
			}
			path = saveProjectDialog.FileName;
			CodeProfilerService codeService = CodeProfilerService.PublishedService;
			if (codeService != null)
			{
				project.CodePerformanceCounters = codeService.PerformanceCounters;
			}
			SqlProfilerService sqlService = SqlProfilerService.PublishedService;
			if (sqlService != null)
			{
				project.SqlPerformanceCounters = sqlService.PerformanceCounters;
			}
			// The module saves to the chosen path; UpdateDisplay then shows the new path in the
			// title bar.
			if (!module.SaveProject(path))
			{
				MessageBox.Show(this, "Failed to save project.", "Brareza Profiler", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			UpdateDisplay();
			return true;
		}
		#endregion

		#region Display operations
		/// <summary>
		/// Updates the SQL grid display.
		/// </summary>
		public virtual void UpdateSqlGrid()
		{
			gridSql.InvalidateDataAndHighlighting();
		}

		/// <summary>
		/// Updates the code grid display.
		/// </summary>
		public virtual void UpdateCodeGrid()
		{
			gridCode.InvalidateDataAndHighlighting();
		}

		/// <summary>
		/// Updates the GC grid display.
		/// </summary>
		public virtual void UpdateGCGrid()
		{
			gridGC.InvalidateDataAndHighlighting();
		}

		/// <summary>
		/// Updates the display using a project.
		/// </summary>
		public virtual void UpdateDisplay()
		{
			// Menu and toolbar states follow two inputs: whether a project is active and whether
			// profilingActive is set. Start and Begin are enabled only while not profiling, Stop
			// and End only while profiling.
			Project project = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;

			bool enableProjectCommands = project != null;
			if (!enableProjectCommands)
			{
				newProjectItem.Enabled = true;
				openProjectItem.Enabled = true;
				saveProjectItem.Enabled = false;
				saveProjectAsItem.Enabled = false;
				beginItem.Enabled = false;
				endItem.Enabled = false;
				clearTraceItem.Enabled = false;
				filterItem.Enabled = false;

				this.toolBarStart.Enabled = false;
				this.toolBarStop.Enabled = false;
				this.toolBarClear.Enabled = false;
				this.toolBarEmail.Enabled = false;
				this.toolBarFilters.Enabled = false;
				this.toolBarNew.Enabled = false;
				this.toolBarOpen.Enabled = false;
				this.toolBarSave.Enabled = false;

				this.statusPanel.Text = "Ready.";
				this.countPanel.Text = "0/0";
			}
			else
			{
				newProjectItem.Enabled = true;
				openProjectItem.Enabled = true;
				saveProjectItem.Enabled = true;
				saveProjectAsItem.Enabled = true;
				// Each chained assignment sets the menu item and the matching toolbar button to
				// the same value; beginItem and endItem are set again a few lines below with the
				// same values.
				this.toolBarStart.Enabled = beginItem.Enabled = !profilingActive;
				this.toolBarStop.Enabled = endItem.Enabled = profilingActive;
				this.toolBarClear.Enabled = true;
				this.toolBarEmail.Enabled = true;
				this.toolBarFilters.Enabled = true;
				this.toolBarNew.Enabled = true;
				this.toolBarOpen.Enabled = true;
				this.toolBarSave.Enabled = true;
				beginItem.Enabled = !profilingActive;
				endItem.Enabled = profilingActive;
				clearTraceItem.Enabled = true;
				filterItem.Enabled = true;
				if (project.Path == null || project.Path.Length == 0)
				{
					this.Text = "Brareza Profiler - New Project";
				}
				else
				{
					this.Text = "Brareza Profiler - " + project.Path;
				}

				if (profilingActive)
				{
					this.statusPanel.Text = "Profiling...";
				}
				else
				{
					this.statusPanel.Text = "Ready.";
				}

				int sqlRecords = 0;
				int codeRecords = 0;
				int gcRecords = 0;
				if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
				{
					sqlRecords = (int)ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Count;
				}
				if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
				{
					codeRecords = (int)ProfilerApplication.CurrentApplication.UIModule.CodeTransform.Count;
				}
				if (ProfilerApplication.CurrentApplication.UIModule.GCTransform != null)
				{
					gcRecords = (int)ProfilerApplication.CurrentApplication.UIModule.GCTransform.Count;
				}
				// The count panel shows SQL, code and GC record counts in that order, separated by
				// slashes; for example 12 SQL, 0 code and 3 GC records give "12/0/3". A missing
				// transform counts as 0.
				this.countPanel.Text = sqlRecords.ToString() + "/" + codeRecords.ToString() + "/" + gcRecords.ToString();
			}
		}

		/// <summary>
		/// Clears the SQL records.
		/// </summary>
		protected virtual void ClearSqlTrace()
		{
			// The worker pass is the one where InvokeRequired is true; it runs inside a
			// StateSuspend scope, and any exception is only traced.
			if (this.InvokeRequired)
			{
				using (StateSuspend.Suspend(this))
				{
					try
					{
						if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
						{
							// With a transform present, the transform's records are cleared, its
							// grid filters are emptied under a lock on the filter collection, and
							// the filter override is reset. Without a transform the SQL data store
							// is cleared directly.
							ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Clear();
							lock (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
							{
								ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride = false;
						}
						else
						{
							SqlProfilerDataStore service = SqlProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}
					}
					catch (Exception err)
					{
						Trace.WriteLine(err.ToString());
					}
				}
			}
			else
			{
				// UI pass: the user confirms, then the same method runs again through
				// WaitForm.Invoke to do the clearing.
				if (MessageBox.Show(this, "Are you sure you want to clear all SQL trace data?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				{
					return;
				}
				WaitForm.Invoke("Clearing...", this, new ClearDelegate(this.ClearSqlTrace), new object[0]);
				// After clearing, the grid is invalidated. The shared detail labels are blanked
				// only if the SQL tab is showing; the SQL text box is always emptied.
				gridSql.InvalidateDataAndHighlighting();
				if (gridTabs.SelectedTab == tabSql)
				{
					threadLabel.Text = string.Empty;
					timingLabel.Text = string.Empty;
					traceText.Text = string.Empty;
				}
				sqlText.Text = string.Empty;
				sqlText.SetPlainText(null);
			}
		}

		/// <summary>
		/// Clears one or more types of trace records.
		/// </summary>
		protected virtual void ClearTrace()
		{
			// Clears SQL, code and GC in a single worker pass. The three blocks share one try, so
			// an exception in an earlier category skips the later ones.
			if (this.InvokeRequired)
			{
				using (StateSuspend.Suspend(this))
				{
					try
					{
						// clear SQL
						if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
						{
							ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Clear();
							lock (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
							{
								ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride = false;
						}
						else
						{
							SqlProfilerDataStore service = SqlProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}

						// clear code
						if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
						{
							ProfilerApplication.CurrentApplication.UIModule.CodeTransform.Clear();
							lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
							{
								ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride = false;
						}
						else
						{
							CodeProfilerDataStore service = CodeProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}

						// clear GC
						if (ProfilerApplication.CurrentApplication.UIModule.GCTransform != null)
						{
							ProfilerApplication.CurrentApplication.UIModule.GCTransform.Clear();
							lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
							{
								ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride = false;
						}
						else
						{
							GCProfilerDataStore service = GCProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}
					}
					catch (Exception err)
					{
						Trace.WriteLine(err.ToString());
					}
				}
			}
			else
			{
				if (MessageBox.Show(this, "Are you sure you want to clear all trace data?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				{
					return;
				}
				// After the worker pass, every grid and detail view is reset, whichever tab is
				// selected.
				WaitForm.Invoke("Clearing...", this, new ClearDelegate(this.ClearTrace), new object[0]);
				this.gridSql.InvalidateDataAndHighlighting();
				this.gridCode.InvalidateDataAndHighlighting();
                this.gridGC.InvalidateDataAndHighlighting();
				this.threadLabel.Text = string.Empty;
				this.timingLabel.Text = string.Empty;
				this.traceText.Text = string.Empty;
				this.sqlText.Text = string.Empty;
				this.sqlText.SetPlainText(null);
				this.codeBlockTree.Nodes.Clear();

				this.reflectionTree.Nodes.Clear();
				// The AppDomain in inspectDomain is unloaded and the field set to null, together
				// with the reflection tree it belongs with.
				if (inspectDomain != null)
				{
					AppDomain.Unload(inspectDomain);
					inspectDomain = null;
				}
			}
		}

		/// <summary>
		/// Clears the GC records.
		/// </summary>
		protected virtual void ClearGCTrace()
		{
			if (this.InvokeRequired)
			{
				using (StateSuspend.Suspend(this))
				{
					try
					{
						if (ProfilerApplication.CurrentApplication.UIModule.GCTransform != null)
						{
							ProfilerApplication.CurrentApplication.UIModule.GCTransform.Clear();
							lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
							{
								ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride = false;
						}
						else
						{
							GCProfilerDataStore service = GCProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}
					}
					catch
					{
					}
				}
			}
			else
			{
				if (MessageBox.Show(this, "Are you sure you want to clear all GC trace data?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				{
					return;
				}
				WaitForm.Invoke("Clearing...", this, new ClearDelegate(this.ClearGCTrace), new object[0]);
				this.gridGC.InvalidateDataAndHighlighting();
				// Description and stack trace text are cleared only while the GC tab is showing,
				// because those views are shared with the other tabs.
				if (this.gridTabs.SelectedTab == this.tabGC)
				{
					SetDescriptionText(string.Empty);
					SetStackTraceText(string.Empty);
				}

				this.reflectionTree.Nodes.Clear();
				if (inspectDomain != null)
				{
					AppDomain.Unload(inspectDomain);
					inspectDomain = null;
				}
			}
		}

		/// <summary>
		/// Clears the code block records.
		/// </summary>
		protected virtual void ClearCodeTrace()
		{
			if (this.InvokeRequired)
			{
				using (StateSuspend.Suspend(this))
				{
					try
					{
						if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
						{
							ProfilerApplication.CurrentApplication.UIModule.CodeTransform.Clear();
							lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
							{
								ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Clear();
							}
							ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride = false;
						}
						else
						{
							CodeProfilerDataStore service = CodeProfilerService.PublishedService.DataStore;
							if (service != null)
							{
								service.Clear();
							}
						}
					}
					catch
					{
					}
				}
			}
			else
			{
				if (MessageBox.Show(this, "Are you sure you want to clear all code trace data?", this.Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
				{
					return;
				}
				WaitForm.Invoke("Clearing...", this, new ClearDelegate(this.ClearCodeTrace), new object[0]);
				this.gridCode.InvalidateDataAndHighlighting();
				// The thread, timing and trace views are shared, so they are blanked only when the
				// code tab is the one showing them.
				if (this.gridTabs.SelectedTab == this.tabCode)
				{
					this.threadLabel.Text = string.Empty;
					this.timingLabel.Text = string.Empty;
					this.traceText.Text = string.Empty;
				}
				this.codeBlockTree.Nodes.Clear();
			}
		}

		/// <summary>
		/// Starts profiling.
		/// </summary>
		/// <param name="startSql">True to start SQL profiling.</param>
		/// <param name="startCode">True to start code profiling.</param>
		/// <param name="startGC">True to start GC profiling.</param>
		protected internal virtual bool BeginProfiling(bool startSql, bool startCode, bool startGC)
		{
			// A second start while profiling is already running is a no-op that reports success.
			if (profilingActive)
			{
				return true;
			}
			try
			{
				// The flag is set before the module call and put back to false if that call
				// throws, so the start button is not left disabled after a failed start.
				profilingActive = true;
				ProfilerApplication.CurrentApplication.ProfilerModule.BeginProfiling(startSql, startCode, startGC);
			}
			catch (Exception err)
			{
				Trace.WriteLine(err.ToString());
				profilingActive = false;
				MessageBox.Show(this, "Failed to begin profiling.", "Brareza Profiler", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			UpdateDisplay();
			return true;
		}

		/// <summary>
		/// Stops profiling.
		/// </summary>
		protected internal virtual bool EndProfiling()
		{
			// On the UI thread, this method hands itself to WaitForm.Invoke and returns the
			// boolean that call yields; the pass where InvokeRequired is true does the stopping.
			// Exceptions from that pass are traced and shown as a failure message.
			if (!this.InvokeRequired)
			{
				try
				{
					bool result = (bool)WaitForm.Invoke("Stopping...", this, new EndProfilingDelegate(this.EndProfiling), new object[0]);
					UpdateDisplay();
					return result;
				}
				catch (Exception err)
				{
					Trace.WriteLine(err.ToString());
					MessageBox.Show(this, "Failed to end profiling.", "Brareza Profiler", MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
			}
			else
			{
				if (!profilingActive)
				{
					return true;
				}
				// profilingActive is cleared before the module is told to stop; stopping when not
				// active returns true without calling the module.
				profilingActive = false;
				ProfilerApplication.CurrentApplication.ProfilerModule.EndProfiling(true);
				return true;
			}
		}

		/// <summary>
		/// Puts text into the SQL text box and, when both stores are SQL Server types and the text
		/// contains GUIDs, queues a background lookup of them on the thread pool.
		/// </summary>
		private void BeginGuidLookup(string text)
		{
			if (!(ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode &&
				ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql))
			{
				// guid lookups only work with SQL Server data stores
				this.sqlText.Text = text;
				this.sqlText.SetPlainText(text);
				return;
			}
			// Regex.Split gives more than one element only when guidRegex matched somewhere, so
			// the length test shows whether the text contains any GUID.
			string[] parts = this.guidRegex.Split(text);
			if (parts.Length > 1)
			{
				// start an async lookup of the guids
				this.pendingGuidLookup = text;
				this.sqlText.Text = text;
				this.sqlText.SetPlainText(text);
				ArrayList guidParts = new ArrayList();
				for (int ct = 0; ct < parts.Length; ct++)
				{
					string part = parts[ct];
					if (this.guidRegex.IsMatch(part))
					{
						try
						{
							// Only pieces the regex matches are parsed; a piece the Guid
							// constructor rejects is skipped.
							Guid guid = new Guid(part);
							guidParts.Add(guid);
						}
						catch
						{
						}
					}
				}
				// The state array is passed in the order text, split parts, parsed GUIDs, then an
				// empty Hashtable.
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.AsyncGuidLookup), new object[] {text, parts, guidParts, new Hashtable()});
			}
			else
			{
				this.sqlText.Text = text;
				this.sqlText.SetPlainText(text);
			}
		}
		#endregion

	}
}
