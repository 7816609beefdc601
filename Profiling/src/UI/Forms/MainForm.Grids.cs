/*
 * Connects the form's three profiling grids (SQL, code and GC) to their data stores in
 * ProfilerApplication.CurrentApplication.UIModule, and keeps the form's detail panes and filter
 * indicators in step with them. Each grid runs in virtual mode: row 0 holds the column headers,
 * and grid row n reads store item n - 1 through Retrieve. Selection handlers fill the stack trace
 * box, the description box and the thread and timing labels from the selected event. SetSqlFilter
 * and ToggleSmartFilters edit the SQL transform's GridFilters collection under a lock on that
 * collection, then invalidate the status bar so statusBar_DrawItem redraws the filter icon.
 */
namespace Brareza.Profiling.UI.Forms
{
	using System;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Threading;
	using System.Windows.Forms;
	using Brareza.Diagnostics.SourceGrid;
	using Brareza.Diagnostics.SourceGrid.Cells;
	using Brareza.Diagnostics.SourceGrid.Cells.Virtual;
	using Brareza.Profiling.CodeProfiling;
	using Brareza.Profiling.Framework.GridFilters;
	using Brareza.Profiling.GCProfiling;
	using Brareza.Profiling.SQLProfiling;

	public partial class MainForm: Form
	{
		#region Smart Filter Handling

		/// <summary>
		/// Applies a WHERE-clause filter to the SQL grid by reusing the first SqlAdvancedGridFilter
		/// in GridFilters or by creating one. A null or empty clause removes that filter instead.
		/// Nothing at all happens while SqlTransform is null. Afterwards it clears the SQL detail
		/// panes and refreshes the grid and the status bar.
		/// </summary>
		public void SetSqlFilter(string optionalFilter, bool enableOverride)
		{
			if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
			{
				// An empty string is turned into null so it takes the removal branch below, in the
				// same way as a null argument.
				if (optionalFilter == String.Empty)
					optionalFilter = null;
				else
					optionalFilter = optionalFilter.Trim();

				// Look for an existing filter
				SqlAdvancedGridFilter filter = null;
				// Every read and change of GridFilters in this file locks the collection itself,
				// so these steps are serialized with any other code that locks it.
				lock (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
				{
				    foreach (GridFilter f
				        in ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
					{
					    if (f is SqlAdvancedGridFilter)
					    {
					        filter = (SqlAdvancedGridFilter) f;
					        break;
					    }
					}
				}

				if (optionalFilter != null)
				{
					// Create a new filter if one doesn't already exist
					if (filter == null)
					{
						filter = new SqlAdvancedGridFilter();
						filter.WhereClause = optionalFilter;
						lock (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
						{
						    ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Add(filter);
						}
					}
					else
					{
					    // An existing filter is updated through its option list by matching the
					    // name "WhereClause". If no option has that name, the clause stays as it
					    // was, but the filter is still enabled on the next step.
					    foreach (GridFilterOption option in filter.GetOptions())
						{
						    if (option.Name == "WhereClause")
						    {
						        option.SetValue(filter, optionalFilter);
						        break;
						    }
						}
					    filter.Enabled = true;
					}

					// The override flag is only ever set to true here, and only when a clause is
					// given. Removing a filter leaves the flag as it is.
					if (enableOverride)
						ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilterOverride = true;
				}
				else if (filter != null)
				{
					lock(ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
					{
					    ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Remove(filter);
					}
				}

				gridSql.InvalidateDataAndHighlighting();
				// The thread, timing and trace panes are shared between the tabs, so they are
				// cleared only when the SQL tab is showing. The SQL text pane is always cleared.
				if (gridTabs.SelectedTab == tabSql)
				{
				    threadLabel.Text = String.Empty;
				    timingLabel.Text = String.Empty;
				    traceText.Text = String.Empty;
				}
				sqlText.Text = String.Empty;
				sqlText.SetPlainText(null);

			    // The toolbar button and the menu check mirror whether the filter form is actually
			    // visible, not the clause just applied.
			    bool isFilterOpen = (gridFiltersForm != null) && gridFiltersForm.Visible;
			    toolBarSmartFilters.Pushed = isFilterOpen;
			    gridFiltersItem.Checked = isFilterOpen;
			    // Invalidating the status bar raises statusBar_DrawItem, which decides again
			    // whether to draw the filter icon.
			    statusBar.Invalidate();
			}
		}

		/// <summary>
		/// Convenience overload that applies the clause without touching GridFilterOverride.
		/// </summary>
		public void SetSqlFilter(string optionalFilter)
		{
			SetSqlFilter(optionalFilter, false);
		}

		#endregion

		#region Tab Activation Handling

		public void ShowSqlTab()
		{
			gridTabs.SelectedTab = tabSql;
		}

		public void ShowCodeTab()
		{
			gridTabs.SelectedTab = tabCode;
		}

		public void ShowGCTab()
		{
			gridTabs.SelectedTab = tabGC;
		}

		#endregion
				
		#region ToggleSmartFilters

		/// <summary>
		/// Syncs the toolbar button and the menu check with the requested state, then hides or
		/// shows the filter form. When enabling, it re-applies any clause remembered in
		/// lastSqlFilter, lastCodeFilter or lastGCFilter. When disabling, it returns before any
		/// clause is re-applied.
		/// </summary>
		private void ToggleSmartFilters(bool enabled)
		{
			toolBarSmartFilters.Pushed = enabled;
			gridFiltersItem.Checked = enabled;
			if (!enabled)
			{
				HideGridFiltersForm();
				return;
			}
			else
				ShowGridFiltersForm();

			if (lastSqlFilter != null)
				SetSqlFilter(lastSqlFilter);
			if (lastCodeFilter != null)
				SetCodeFilter(lastCodeFilter);
			if (lastGCFilter != null)
				SetGCFilter(lastGCFilter);
		}

		#endregion

		#region StatusBar Handlers

		/// <summary>
		/// Owner-draws only the advancedFilterPanel. The icon is shown when any of the SQL, code or
		/// GC transforms has a non-empty OptionalFilterQuery or at least one enabled grid filter.
		/// </summary>
		private void statusBar_DrawItem(object sender, System.Windows.Forms.StatusBarDrawItemEventArgs sbdevent)
		{
			StatusBarPanel panel = sbdevent.Panel;
			Graphics graph = sbdevent.Graphics;
			Rectangle rect = sbdevent.Bounds;

			if (panel == advancedFilterPanel)
			{
				sbdevent.DrawBackground();

				string whereClause = ProfilerApplication.CurrentApplication.UIModule.SqlTransform.OptionalFilterQuery;
				bool hasFilter = (whereClause != null) && (whereClause.Length > 0);

				// The grid filters are scanned only when no query string is set, and the scan
				// stops at the first enabled filter.
				if (!hasFilter)
				{
					// See if there's a filter in the grid filters
					lock (ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
					{
					    foreach (GridFilter filter in ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters)
					    {
					        if (filter.Enabled)
					        {
					            hasFilter = true;
					            break;
					        }
					    }
					}
				}

			    whereClause = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.OptionalFilterQuery;
			    bool hasCodeFilter = (whereClause != null) && (whereClause.Length > 0);

				if (!hasCodeFilter)
				{
					// See if there's a filter in the grid filters
					lock (ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters)
					{
					    foreach (GridFilter filter in ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters)
					    {
					        if (filter.Enabled)
					        {
					            hasCodeFilter = true;
					            break;
					        }
					    }
					}
				}

			    whereClause = ProfilerApplication.CurrentApplication.UIModule.GCTransform.OptionalFilterQuery;
			    bool hasGCFilter = (whereClause != null) && (whereClause.Length > 0);

				if (!hasGCFilter)
				{
					// See if there's a filter in the grid filters
					lock (ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters)
					{
					    foreach (GridFilter filter in ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters)
					    {
					        if (filter.Enabled)
					        {
					            hasGCFilter = true;
					            break;
					        }
					    }
					}
				}

			    // The icon is drawn unscaled and centred in the panel bounds. For example, a panel
			    // at X = 10 that is 100 wide with a 16-pixel image gives 10 + (100 - 16) / 2 = 52.
			    if (hasFilter || hasCodeFilter || hasGCFilter)
				{
					Image filterImage = imageList.Images[41];
					graph.DrawImageUnscaled(filterImage, rect.X + (rect.Width - filterImage.Width)/2, rect.Y + (rect.Height - filterImage.Height)/2);
				}
			}
		}

		/// <summary>
		/// Clicking the filter indicator panel opens the filter form. Clicks on other panels are
		/// ignored.
		/// </summary>
		private void statusBar_PanelClick(object sender, StatusBarPanelClickEventArgs e)
		{
			if (e.StatusBarPanel == advancedFilterPanel)
				ShowGridFiltersForm();
		}

		#endregion

		/// <summary>
		/// Sets up the GC grid with one fixed header row, whole-row selection and a header cell per
		/// entry in gcColumns. It then splits the current client width between the columns by the
		/// percentages in gcColumnPercents.
		/// </summary>
		protected virtual void InitializeGCGrid()
		{
			gridGC.FixedRows = 1;
			gridGC.FixedColumns = 0;
			gridGC.Selection.SelectionMode = Brareza.Diagnostics.SourceGrid.GridSelectionMode.Row;

			Color backColor = gridGC.BackColor;
			// The alternating row colour is 95% of each base channel, truncated. A channel of 255
			// becomes (int)242.25 = 242.
			gridGC.AlternatingBackgroundColor = Color.FromArgb((int)(backColor.R * 0.95), (int)(backColor.G * 0.95), (int)(backColor.B * 0.95));

			gridGC.Redim(1, gcColumns.Length);

			foreach (string column in gcColumns)
			{
				ColumnHeader ch = new ColumnHeader(column);
				ch.BindToGrid(gridGC);
				gcColumnHeaders.Add(ch);
			}

			int i = 0;
			float width = gridGC.ClientRectangle.Width;
			float soFar = 0f;
			// Every column except the last gets its percentage of the width, truncated to an int.
			// The last column takes whatever remains, so the widths add up to the full width. With
			// a width of 800 and percents of 30 and 20, the columns get 240, 160 and 400.
			foreach (Brareza.Diagnostics.SourceGrid.ColumnInfo column in gridGC.Columns)
			{
				if (i < gcColumns.Length - 1)
				{
					column.Width = (int) (width * gcColumnPercents[i++] / 100.0f);
					soFar += column.Width;
				}
				else
				{
					column.Width = (int) (width - soFar);
						break;
				}
			}

			gridGC.Selection.SelectionChange += GCSelectionChangeHandler;
		}

		/// <summary>
		/// Same layout as InitializeGCGrid, but for the SQL grid, using SqlColumns,
		/// SqlColumnPercents and sqlColumnHeaders.
		/// </summary>
		protected virtual void InitializeSqlGrid()
		{
			gridSql.FixedRows = 1;
			gridSql.FixedColumns = 0;
			gridSql.Selection.SelectionMode = Brareza.Diagnostics.SourceGrid.GridSelectionMode.Row;

			Color backColor = gridSql.BackColor;
			gridSql.AlternatingBackgroundColor = Color.FromArgb((int)(backColor.R * 0.95), (int)(backColor.G * 0.95), (int)(backColor.B * 0.95));

			gridSql.Redim(1, SqlColumns.Length);

			foreach (string column in SqlColumns)
			{
				ColumnHeader ch = new ColumnHeader(column);
				ch.BindToGrid(gridSql);
				sqlColumnHeaders.Add(ch);
			}

			int i = 0;
			float width = gridSql.ClientRectangle.Width;
			float soFar = 0f;
			foreach (Brareza.Diagnostics.SourceGrid.ColumnInfo column in gridSql.Columns)
			{
				if (i < SqlColumns.Length - 1)
				{
					column.Width = (int) (width * SqlColumnPercents[i++] / 100.0f);
					soFar += column.Width;
				}
				else
				{
					column.Width = (int) (width - soFar);
						break;
				}
			}

			gridSql.Selection.SelectionChange += SqlSelectionChangeHandler; 
		}

		/// <summary>
		/// Same layout as InitializeGCGrid, but for the code grid, using CodeColumns,
		/// CodeColumnPercents and codeColumnHeaders.
		/// </summary>
		protected virtual void InitializeCodeGrid()
		{
			gridCode.FixedRows = 1;
			gridCode.FixedColumns = 0;
			gridCode.Selection.SelectionMode = Brareza.Diagnostics.SourceGrid.GridSelectionMode.Row;

			Color backColor = gridCode.BackColor;
			gridCode.AlternatingBackgroundColor = Color.FromArgb((int)(backColor.R * 0.95), (int)(backColor.G * 0.95), (int)(backColor.B * 0.95));

			gridCode.Redim(1, CodeColumns.Length);

			foreach (string column in CodeColumns)
			{
				ColumnHeader ch = new ColumnHeader(column);
				ch.BindToGrid(gridCode);
				codeColumnHeaders.Add(ch);
			}

			int i = 0;
			float width = gridCode.ClientRectangle.Width;
			float soFar = 0f;
			foreach (Brareza.Diagnostics.SourceGrid.ColumnInfo column in gridCode.Columns)
			{
				if (i < CodeColumns.Length - 1)
				{
					column.Width = (int) (width * CodeColumnPercents[i++] / 100.0f);
					soFar += column.Width;
				}
				else
				{
					column.Width = (int) (width - soFar);
						break;
				}
			}

			gridCode.Selection.SelectionChange += CodeSelectionChangeHandler;
		}

		#region VirtualMode Handlers
		/// <summary>
		/// Virtual-mode lookup. Row 0 returns the header bound for that column. Every data row is
		/// served by the one shared gcVirtualStore cell object.
		/// </summary>
		private void gridGC_GettingCell(object sender, Brareza.Diagnostics.SourceGrid.PositionEventArgs e)
		{
			Position p = e.Position;
			if (p.Row == 0)
				e.Cell = (ICellVirtual) gcColumnHeaders[e.Position.Column];
			else
				e.Cell = gcVirtualStore;
		}

		/// <summary>
		/// Virtual-mode lookup for the SQL grid. Headers come from sqlColumnHeaders, and
		/// sqlVirtualStore serves every data row.
		/// </summary>
		private void gridSql_GettingCell(object sender, Brareza.Diagnostics.SourceGrid.PositionEventArgs e)
		{
			Position p = e.Position;
			if (p.Row == 0)
				e.Cell = (ICellVirtual) sqlColumnHeaders[e.Position.Column];
			else
				e.Cell = sqlVirtualStore;
		}

		/// <summary>
		/// Virtual-mode lookup for the code grid. Headers come from codeColumnHeaders, and
		/// codeVirtualStore serves every data row.
		/// </summary>
		private void gridCode_GettingCell(object sender, Brareza.Diagnostics.SourceGrid.PositionEventArgs e)
		{
			Position p = e.Position;
			if (p.Row == 0)
				e.Cell = (ICellVirtual) codeColumnHeaders[e.Position.Column];
			else
				e.Cell = codeVirtualStore;
		}
		#endregion

		#region Transform Selection Handlers
		/// <summary>
		/// The stack trace box receives RTF built by UIModule.FormatStackTraceRtf, not the raw
		/// text.
		/// </summary>
		private void SetStackTraceText(string value)
		{
			traceText.Rtf = ProfilerApplication.CurrentApplication.UIModule.FormatStackTraceRtf(value);
		}

		/// <summary>
		/// Cuts the text to the box's MaxLength first. For example, with a MaxLength of 100, a
		/// 150-character command keeps its first 100 characters. The text is then either shown as
		/// plain text or handed to BeginGuidLookup, depending on lookupGuidsCheck.
		/// </summary>
		private void SetDescriptionText(string value)
		{
			if (value.Length > sqlText.MaxLength)
				value = value.Substring(0, sqlText.MaxLength);

			// We don't support 'lookups' for plain text fields
			if (!lookupGuidsCheck.Checked)
			{
				sqlText.Text = value;
				sqlText.SetPlainText(value);
			}
			else
				BeginGuidLookup(value);
		}
		#endregion

		#region CurrentSelectedItem Handlers
		/// <summary>
		/// Only SelectionChanged events are handled. Any other event type returns without touching
		/// the UI.
		/// </summary>
		private void SqlSelectionChangeHandler(object sender, Brareza.Diagnostics.SourceGrid.SelectionChangeEventArgs e)
		{
			try
			{
			    if (e.EventType == Brareza.Diagnostics.SourceGrid.SelectionChangeEventType.SelectionChanged)
				{
					// The stored selection is reset before the lookup, so a missing row or an
					// exception leaves no stale operation ID or code blocks behind.
					selectedSqlOperationID = Guid.Empty;
					selectedSqlOperationCodeBlocks = null;

					int currentRow = e.Range.Start.Row;

					IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;

					if (store != null)
					{
						// Grid row 1 is the first data row, because row 0 is the fixed header,
						// hence the - 1. The as cast yields null for any item that is not a
						// CombinedSqlProfilingEvent.
						CombinedSqlProfilingEvent data = store.Retrieve(currentRow - 1) as CombinedSqlProfilingEvent;
						if (data != null)
						{
							selectedSqlOperationID = data.OperationID;
							selectedSqlOperationCodeBlocks = data.CodeBlocks;
							buttonFindCodeBlock.Enabled = (selectedSqlOperationCodeBlocks != null) && (selectedSqlOperationCodeBlocks.Length > 0);

								
							// Get info on the last Profiler Operation	
							if (data.ErrorCondition != String.Empty)
								SetStackTraceText(data.StackTrace + Environment.NewLine + "--" + Environment.NewLine + data.ErrorCondition);
							else
								SetStackTraceText(data.StackTrace);

							SetDescriptionText(data.CommandText);

							threadLabel.Text = data.ProcessName + " (" + data.ThreadID + ")";
							timingLabel.Text = Math.Round(data.Duration, 4) + "ms (" + data.StartTime + ")";
							// A successful fill returns here. Reaching the reset below means the
							// store or the item was missing, or an exception was traced.
							return;
						}
					}
				}
				else
					return;
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc.ToString());
			}

			threadLabel.Text = String.Empty;
			timingLabel.Text = String.Empty;
			traceText.Text = "No stack trace available.";
		}

		/// <summary>
		/// Returns the event under the focus row, or null when there is no store, no selected row,
		/// or an item of another type.
		/// </summary>
		private CombinedSqlProfilingEvent GetFocusedSqlItem()
		{
			IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;
			if (store == null)
				return null;

			Selection selection = gridSql.Selection;
			if (selection.SelectedRows.Length < 1)
				return null;
			CombinedSqlProfilingEvent data = store.Retrieve(selection.FocusRow.Index - 1) as CombinedSqlProfilingEvent;
			return data;
		}

		/// <summary>
		/// Code-grid counterpart of GetFocusedSqlItem.
		/// </summary>
		private CombinedCodeProfilingEvent GetFocusedCodeItem()
		{
			IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;
			if (store == null)
				return null;

			Selection selection = gridCode.Selection;
			if (selection.SelectedRows.Length < 1)
				return null;
			CombinedCodeProfilingEvent data = store.Retrieve(selection.FocusRow.Index - 1) as CombinedCodeProfilingEvent;
			return data;
		}

		/// <summary>
		/// GC-grid counterpart of GetFocusedSqlItem.
		/// </summary>
		private CombinedGCProfilingEvent GetFocusedGCItem()
		{
			IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.GCTransform;
			if (store == null)
				return null;

			Selection selection = gridGC.Selection;
			if (selection.SelectedRows.Length < 1)
				return null;
			CombinedGCProfilingEvent data = store.Retrieve(selection.FocusRow.Index - 1) as CombinedGCProfilingEvent;
			return data;
		}

		/// <summary>
		/// Gets the time span of the selection. It runs from the start time of the first entry in
		/// SelectedRows to the start time plus duration of the last entry. It returns false, with
		/// both values at DateTime.MinValue or only start set, when the store, the selection or
		/// either item is missing.
		/// </summary>
		private bool GetSelectedSqlPeriod(out DateTime start, out DateTime end)
		{
			start = DateTime.MinValue;
			end = DateTime.MinValue;

			IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;
			if (store == null)
				return false;

			Selection selection = gridSql.Selection;
			if (selection.SelectedRows.Length < 1)
				return false;
				
			CombinedSqlProfilingEvent data = store.Retrieve(selection.SelectedRows[0].Index - 1) as CombinedSqlProfilingEvent;
			if (data == null)
				return false;

			start = data.StartTime;
			data = store.Retrieve(selection.SelectedRows[selection.SelectedRows.Length - 1].Index - 1) as CombinedSqlProfilingEvent;
			if (data == null)
				return false;

			// Duration is in milliseconds and a tick is 100 ns, so the factor is 10000. A duration
			// of 2.5 ms adds 25000 ticks.
			end = data.StartTime.AddTicks((long) (data.Duration * 10000));
			return true;
		}

		/// <summary>
		/// Code-grid counterpart of GetSelectedSqlPeriod, with the same millisecond-to-tick
		/// conversion.
		/// </summary>
		private bool GetSelectedCodePeriod(out DateTime start, out DateTime end)
		{
			start = DateTime.MinValue;
			end = DateTime.MinValue;

			IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;
			if (store == null)
				return false;

			Selection selection = gridCode.Selection;
			if (selection.SelectedRows.Length < 1)
				return false;
				
			CombinedCodeProfilingEvent data = store.Retrieve(selection.SelectedRows[0].Index - 1) as CombinedCodeProfilingEvent;
			if (data == null)
				return false;

			start = data.StartTime;
			data = store.Retrieve(selection.SelectedRows[selection.SelectedRows.Length - 1].Index - 1) as CombinedCodeProfilingEvent;
			if (data == null)
				return false;

			end = data.StartTime.AddTicks((long) (data.Duration * 10000));
			return true;
		}

		private void GCStatisticsHandler(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Adds up Duration over every selected row that maps to a SQL event and shows the total
		/// rounded to 4 decimals. For example, 1.23456 + 2 is shown as 3.2346ms. An exception ends
		/// the handler without any message.
		/// </summary>
		private void SqlTotalDurationHandler(object sender, EventArgs e)
		{
			try
			{
				double total = 0.0;
				Selection selection = gridSql.Selection;
				foreach (RowInfo row in selection.SelectedRows)
				{
					IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.SqlTransform;
					if (store != null)
					{
						CombinedSqlProfilingEvent data = store.Retrieve(row.Index - 1) as CombinedSqlProfilingEvent;
						if (data != null)
							total += data.Duration;
					}
				}
				MessageBox.Show(this, "Total selected duration: " + Math.Round(total, 4) + "ms", "Total Duration", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Any previously created inspectDomain is unloaded before the event type is checked, so it
		/// is released on every selection event.
		/// </summary>
		private void GCSelectionChangeHandler(object sender, Brareza.Diagnostics.SourceGrid.SelectionChangeEventArgs e)
		{
			try
			{
				if (inspectDomain != null)
				{
					AppDomain.Unload(inspectDomain);
					inspectDomain = null;
				}

			    if (e.EventType == Brareza.Diagnostics.SourceGrid.SelectionChangeEventType.SelectionChanged)
				{
					int currentRow = e.Range.Start.Row;
					selectedGCEventID = Guid.Empty;

					IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.GCTransform;
					if (store != null)
					{
						CombinedGCProfilingEvent data = store.Retrieve(currentRow - 1) as CombinedGCProfilingEvent;
						if (data != null)
						{
							selectedGCEventID = data.MessageID;
							// The side text is written to traceText as plain text, not RTF.
							traceText.Text = GetGCSideText(data);

							if (data.SendEvent != null)
							{
								threadLabel.Text = data.SendEvent.Channel;
								timingLabel.Text = data.SendEvent.Sender + " (" + data.SendEvent.SendTime.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.fff") + ")";
							}
							else
							{
								threadLabel.Text = String.Empty;
								timingLabel.Text = String.Empty;
							}

							// InspectCurrentMessage runs after the selected event ID is recorded.
							// When the store or the item is missing, it still runs below, with
							// selectedGCEventID left as Guid.Empty.
							InspectCurrentMessage();

							return;
						}
					}

					InspectCurrentMessage();
				}
				else
					return;
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc.ToString());
			}

			// Reached when the store or the item was missing, or after a traced exception. The
			// description goes through SetDescriptionText, so with lookupGuidsCheck checked the
			// empty string is passed to BeginGuidLookup.
			SetStackTraceText(String.Empty);
			SetDescriptionText(String.Empty);
		}

		/// <summary>
		/// Builds the multi-line text for a GC message: its ID, the send event fields and
		/// recipients, then one block per receive event. Times are converted to local time in the
		/// dd-MM-yyyy HH:mm:ss.fff format.
		/// </summary>
		private string GetGCSideText(CombinedGCProfilingEvent data)
		{
			using (StringWriter writer = new StringWriter())
			{
				writer.WriteLine("MessageID: {0}", data.MessageID);
				writer.WriteLine();
				if (data.SendEvent != null)
				{
					writer.WriteLine("Send Event:");
					writer.WriteLine();
					SendEvent sendEvent = data.SendEvent;

					writer.WriteLine("Channel:             {0}", sendEvent.Channel);
					writer.WriteLine("Message Type:        {0}", sendEvent.Designation);
					writer.WriteLine("Sender:              {0}", sendEvent.Sender);
					writer.WriteLine("Sender Process Name: {0}", sendEvent.SenderProcessName);
					writer.WriteLine("Send Time:           {0}", sendEvent.SendTime.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.fff"));
					writer.WriteLine("Recipients:");
					// A null Destination still prints the "Recipients:" heading, but with no
					// entries under it.
					if (sendEvent.Destination != null)
					{
					    foreach(string dest in sendEvent.Destination)
						{
						    writer.WriteLine(" -   {0}", dest);
						}
					}
				}
				else
				{
					writer.WriteLine("No send event available.");
				}

				writer.WriteLine();
				if ((data.ReceiveEvents != null) && (data.ReceiveEvents.Count > 0))
				{
					writer.WriteLine("Receive Events ({0}):", data.ReceiveEvents.Count);
					writer.WriteLine();

				    foreach(ReceiveEvent receiveEvent in data.ReceiveEvents)
					{
						writer.WriteLine("Receiver:              {0}", receiveEvent.Receiver);
						writer.WriteLine("Receiver Process Name: {0}", receiveEvent.ReceiverProcessName);
						writer.WriteLine("Receive Time:          {0}", receiveEvent.ReceiveTime.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.fff"));
						writer.WriteLine();
					}
				}
				else
					writer.WriteLine("No receive events available.");

				return writer.ToString();
			}
		}

		/// <summary>
		/// Only SelectionChanged events are handled. On success it sets the stack trace and the
		/// labels, and it builds the code block tree off the UI thread.
		/// </summary>
		private void CodeSelectionChangeHandler(object sender, Brareza.Diagnostics.SourceGrid.SelectionChangeEventArgs e)
		{
			try
			{
			    if (e.EventType == Brareza.Diagnostics.SourceGrid.SelectionChangeEventType.SelectionChanged)
				{
					int currentRow = e.Range.Start.Row;

					selectedCodeEventID = Guid.Empty;

					IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;

					if (store != null)
					{
						CombinedCodeProfilingEvent data = store.Retrieve(currentRow - 1) as CombinedCodeProfilingEvent;
						if (data != null)
						{
							selectedCodeEventID = data.EventID;
							// The parent button is enabled only for events that have a parent ID,
							// and only while the code transform is not being applied.
							buttonParent.Enabled = (data.ParentEventID != Guid.Empty) && (!ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform);
							SetStackTraceText(data.StackTrace);
							// CreateCodeBlockTree runs on a thread-pool thread, with the event
							// wrapped as the single element of an object array.
							ThreadPool.QueueUserWorkItem(CreateCodeBlockTree, new object[] { data });
							threadLabel.Text = data.ProcessName + " (" + data.ThreadID + ")";
							timingLabel.Text = Math.Round(data.Duration, 4) + "ms (" + data.StartTime + ")";
							return;
						}
					}
				}
				else
					return;
			}
			catch (Exception exc)
			{
				Trace.WriteLine(exc.ToString());
			}

			// Fallback for a missing store or item, or a traced exception. It also empties the
			// code block tree, which the SQL handler does not touch.
			threadLabel.Text = String.Empty;
			timingLabel.Text = String.Empty;
			codeBlockTree.Nodes.Clear();
			traceText.Text = "No stack trace available.";
		}

		/// <summary>
		/// Code-grid counterpart of SqlTotalDurationHandler. It sums Duration over the selected
		/// rows and swallows any exception without a message.
		/// </summary>
		private void CodeTotalDurationHandler(object sender, EventArgs e)
		{
			try
			{
				double total = 0.0;
				Selection selection = gridCode.Selection;
				foreach (RowInfo row in selection.SelectedRows)
				{
					IProfilerDataStore store = ProfilerApplication.CurrentApplication.UIModule.CodeTransform;
					if (store != null)
					{
						CombinedCodeProfilingEvent data = store.Retrieve(row.Index - 1) as CombinedCodeProfilingEvent;
						if (data != null)
							total += data.Duration;
					}
				}
				MessageBox.Show(this, "Total selected duration: " + Math.Round(total, 4) + "ms", "Total Duration", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			catch
			{
			}
		}
		#endregion
	}
}
