/*
 * Connects the profiler's main window to the grid filters kept by three transforms: SQL, code and
 * GC. Each grid's context menu gets a "Smart Filters" submenu whose items share one handler per
 * grid. That handler switches on the item text, reads the focused row, builds a typed filter and
 * adds it to the transform's GridFilters collection while holding a lock on that collection.
 * SetGCFilter and SetCodeFilter keep at most one advanced where-clause filter per collection,
 * adding, updating or removing it. The *FiltersChanged handlers repaint the matching grid and the
 * status bar. When the form becomes visible, the startup reports are queued and the setup wizard
 * may be shown.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

using Brareza.Diagnostics;
using Brareza.Diagnostics.UI;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Diagnostics.UI.Forms;

using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.GridFilters;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.UI.Forms
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Runs on each visibility change, but does work only when the form is turning visible.
		/// </summary>
		protected override void OnVisibleChanged(System.EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Visible)
			{
				// Any non-null report list counts as command line reports, even an empty one, and
				// its presence alone suppresses the wizard below.
				bool commandLineReports = ProfilerApplication.CurrentApplication.CommandLine.ReportsToRun != null;

				// Wait to run command line reports until form has completed its initialization.
				BeginInvoke(new RunStartupReportsDelegate(RunStartupReports));

				// If no command line reports to run, the wizard isn't already shown, and the user has the setting
				// enabled, show the setup wizard.
				if (!commandLineReports && !configurationWizardShown && RegistrySettings.ShowWizardOnStartup)
				{
					// The flag is set before the wizard opens, so a later hide-and-show of the
					// form in the same session does not open it again.
					configurationWizardShown = true;
					ProfilerApplication.CurrentApplication.UIModule.ShowConfigurationWizard(true, false);
				}
			}
		}

		/// <summary>
		/// Target of the BeginInvoke above, so it runs from the message queue after the current
		/// visibility handling has returned.
		/// </summary>
		private void RunStartupReports()
		{
			// Run command line and startup reports.
			ProfilerApplication.CurrentApplication.UIModule.RunStartupReports();
		}

		/// <summary>
		/// The new state is the inverse of the menu check. If no console exists yet, one is created
		/// and the state is forced to shown, so the first click opens the console whatever the
		/// check said.
		/// </summary>
		private void consoleItem_Click(object sender, System.EventArgs e)
		{
			// Toggle the console
			bool toggle = !consoleItem.Checked;

			// Get it
			DebugConsole console = ProfilerApplication.CurrentApplication.UIModule.DebugConsole;

			if( console == null )
			{
				// Create debug console and hook up the event to handle close events.
				console = ProfilerApplication.CurrentApplication.UIModule.CreateDebugConsole();
				// Subscribed only when the console is created here, so each console instance gets
				// one handler that clears the menu check when it closes.
				console.Closed += new EventHandler( DebugConsoleClosedHandler );
				toggle = true;
			}

			// Update the checked state
			consoleItem.Checked = toggle;

			// show or hide
			if( toggle )
				console.Show();
			else
				console.Hide();
		}

		/// <summary>
		/// Handles the close of the debug console so that the menu item's check can be updated
		/// </summary>
		/// <param name="sender">sender</param>
		/// <param name="e">event args</param>
		private void DebugConsoleClosedHandler( object sender, System.EventArgs e )
		{
			// Clear the check mark
			if( this.InvokeRequired )
			{
				// Invoke needs a window handle. Without one, the call returns and the check is
				// left as it is. Otherwise the handler re-enters itself on the UI thread and takes
				// the else branch.
				if (!this.IsHandleCreated)
					return;
				this.Invoke( new System.EventHandler( this.DebugConsoleClosedHandler ), new object[]{sender,e} );
			}
			else
				consoleItem.Checked = false;
		}

		//============================================================
		//	AddSqlFilter
		//============================================================
		private void AddSqlFilter( GridFilter filter )
		{
			// The filter is enabled before it is added, so it applies as soon as it joins the
			// collection. The collection object itself is the lock, and every add, clear and
			// remove in this form locks on it.
			filter.Enabled = true;
			lock( ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters )
				ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Add( filter );
		}
		//============================================================
		//	AddCodeFilter
		//============================================================
		private void AddCodeFilter( GridFilter filter )
		{
			// Same pattern as AddSqlFilter, for the code transform's collection.
			filter.Enabled = true;
			lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
				ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Add( filter );
		}
		//============================================================
		//	AddGCFilter
		//============================================================
		private void AddGCFilter( GridFilter filter )
		{
			// Same pattern as AddSqlFilter, for the GC transform's collection.
			filter.Enabled = true;
			lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
				ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Add( filter );
		}

		/// <summary>
		/// Appends items to the menu the grid supplies. Every submenu item shares one handler that
		/// dispatches on the item text, so each label here must match a case label in
		/// SqlSmartFilterClickHandler exactly, including the "&amp;" mnemonics.
		/// </summary>
		private void gridSql_CreateContextMenu(object sender, Brareza.Diagnostics.UI.Controls.CreateContextMenuEventArgs e)
		{
			e.ContextMenu.MenuItems.Add( "-" );
			e.ContextMenu.MenuItems.Add( "Total &Duration", new EventHandler( SqlTotalDurationHandler ) );
			EventHandler sqlSmartFilterClick = new EventHandler( SqlSmartFilterClickHandler );
			e.ContextMenu.MenuItems.Add( "Smart &Filters", new System.Windows.Forms.MenuItem[] 
				{
					new MenuItem( "Smart Grid Filters...", sqlSmartFilterClick ),
					new MenuItem( "Clear Smart SQL Filters", sqlSmartFilterClick ),
					new MenuItem( "-" ),
					new MenuItem( "Filter on Process", sqlSmartFilterClick ),
					new MenuItem( "Filter on Thread ID", sqlSmartFilterClick ),
					new MenuItem( "Filter on Process and Thread ID", sqlSmartFilterClick ),
					new MenuItem( "Filter on Database", sqlSmartFilterClick ),
					new MenuItem( "-" ),
					new MenuItem( "Show Errors", sqlSmartFilterClick ),
					new MenuItem( "Overlapping Events", sqlSmartFilterClick ),
					new MenuItem( "Show Transaction", sqlSmartFilterClick )
				}
				);
			// Hooked on each menu creation so the submenu's first check is refreshed every time
			// the menu pops up.
			e.ContextMenu.Popup += new EventHandler( SqlContextPopupHandler );
		}

		private void SqlContextPopupHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = null;
			// Searches the grid's current context menu by the literal text "Smart &Filters", so
			// renaming the submenu above would silently skip the check update.
			foreach( MenuItem item in gridSql.ContextMenu.MenuItems )
			{
				if( item.Text == "Smart &Filters" )
				{
					menuItem = item;
					break;
				}
			}
			if( menuItem != null )
			{
				// Index 0 is "Smart Grid Filters...". Its check mirrors gridFiltersItem, so the
				// click handler can pass the inverse to ToggleSmartFilters.
				menuItem.MenuItems[0].Checked = gridFiltersItem.Checked;
			}
		}

		/// <summary>
		/// Code grid version of the SQL menu. The "Category" items depend on fields only code
		/// events have.
		/// </summary>
		private void gridCode_CreateContextMenu(object sender, Brareza.Diagnostics.UI.Controls.CreateContextMenuEventArgs e)
		{
			e.ContextMenu.MenuItems.Add( "-" );
			e.ContextMenu.MenuItems.Add( "Total &Duration", new EventHandler( CodeTotalDurationHandler ) );
			EventHandler codeSmartFilterClick = new EventHandler( CodeSmartFilterClickHandler );
			e.ContextMenu.MenuItems.Add( "Smart &Filters", new System.Windows.Forms.MenuItem[] 
				{
					new MenuItem( "Smart Grid Filters...", codeSmartFilterClick ),
					new MenuItem( "Clear Smart Code Filters", codeSmartFilterClick ),
					new MenuItem( "-" ),
					new MenuItem( "Filter on Process", codeSmartFilterClick ),
					new MenuItem( "Filter on Thread ID", codeSmartFilterClick ),
					new MenuItem( "Filter on Process and Thread ID", codeSmartFilterClick ),
					new MenuItem( "Filter on Category", codeSmartFilterClick ),
					new MenuItem( "Filter on Category and Sub-Category", codeSmartFilterClick ),
					new MenuItem( "-" ),
					new MenuItem( "Overlapping Events", codeSmartFilterClick ),
					new MenuItem( "Show SQL", codeSmartFilterClick )
				});
			// Keeps the first submenu item's check in step with gridFiltersItem, as for the SQL
			// grid.
			e.ContextMenu.Popup += new EventHandler( CodeContextPopupHandler );
		}

		/// <summary>
		/// Same lookup as SqlContextPopupHandler, against the code grid's menu.
		/// </summary>
		private void CodeContextPopupHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = null;
			foreach( MenuItem item in gridCode.ContextMenu.MenuItems )
			{
				if( item.Text == "Smart &Filters" )
				{
					menuItem = item;
					break;
				}
			}
			if( menuItem != null )
			{
				menuItem.MenuItems[0].Checked = gridFiltersItem.Checked;
			}
		}

		/// <summary>
		/// The GC menu has no "Total Duration" entry, only the smart filter submenu.
		/// </summary>
		private void gridGC_CreateContextMenu(object sender, Brareza.Diagnostics.UI.Controls.CreateContextMenuEventArgs e)
		{
			e.ContextMenu.MenuItems.Add( "-" );
			EventHandler gcSmartFilterClick = new EventHandler( GCSmartFilterClickHandler );
			e.ContextMenu.MenuItems.Add( "Smart &Filters", new System.Windows.Forms.MenuItem[] 
				{
					new MenuItem( "Smart Grid Filters...", gcSmartFilterClick ),
					new MenuItem( "Clear Smart GC Filters", gcSmartFilterClick ),
					new MenuItem( "-" ),
					new MenuItem( "Filter on Sender", gcSmartFilterClick ),
					new MenuItem( "Filter on Message Type", gcSmartFilterClick )
				});
			// Same check refresh as the other grids.
			e.ContextMenu.Popup += new EventHandler( GCContextPopupHandler );
		}
		
		/// <summary>
		/// Same lookup as SqlContextPopupHandler, against the GC grid's menu.
		/// </summary>
		private void GCContextPopupHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = null;
			foreach( MenuItem item in gridGC.ContextMenu.MenuItems )
			{
				if( item.Text == "Smart &Filters" )
				{
					menuItem = item;
					break;
				}
			}
			if( menuItem != null )
			{
				menuItem.MenuItems[0].Checked = gridFiltersItem.Checked;
			}
        }

		/// <summary>
		/// The sender must be a MenuItem from gridGC_CreateContextMenu. Text that matches no case
		/// does nothing.
		/// </summary>
		private void GCSmartFilterClickHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = (MenuItem)sender;
			switch( menuItem.Text )
			{
				case "Smart Grid Filters...":
				{
					// The item's check was set from gridFiltersItem when the menu popped up. A
					// checked item therefore asks to hide the filters window, and an unchecked one
					// asks to show it.
					ToggleSmartFilters(!menuItem.Checked);
					break;
				}
				case "Clear Smart GC Filters":
				{
					// Clears only the GC collection. SQL and code filters are untouched.
					lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
						ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Clear();
					break;
				}
				case "Filter on Sender":
				{
					CombinedGCProfilingEvent gcItem = GetFocusedGCItem();
					// A focused row without a send event gives no sender, so no filter is added.
					if( gcItem == null || gcItem.SendEvent == null )
						break;
					Brareza.Profiling.Framework.GridFilters.GCSenderGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.GCSenderGridFilter();
					newFilter.Sender = gcItem.SendEvent.Sender;
					AddGCFilter( newFilter );
					break;
				}
				case "Filter on Message Type":
				{
					CombinedGCProfilingEvent gcItem = GetFocusedGCItem();
					// The message type filter uses the send event's Designation and needs the same
					// non-null checks as the sender filter.
					if( gcItem != null && gcItem.SendEvent != null )
					{
						Brareza.Profiling.Framework.GridFilters.GCMessageTypeGridFilter newFilter =
							new Brareza.Profiling.Framework.GridFilters.GCMessageTypeGridFilter();
						newFilter.MessageType = gcItem.SendEvent.Designation;
						AddGCFilter( newFilter );
					}
					break;
				}
			}
		}

		/// <summary>
		/// Same dispatch-by-text scheme as the GC handler, for the SQL grid.
		/// </summary>
		private void SqlSmartFilterClickHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = (MenuItem)sender;
			switch( menuItem.Text )
			{
				case "Smart Grid Filters...":
				{
					ToggleSmartFilters(!menuItem.Checked);
					break;
				}
				case "Clear Smart SQL Filters":
				{
					lock( ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters )
						ProfilerApplication.CurrentApplication.UIModule.SqlTransform.GridFilters.Clear();
					break;
				}
				case "Filter on Process":
				{
					CombinedSqlProfilingEvent sqlItem = GetFocusedSqlItem();
					if( sqlItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter();
					newFilter.Process = sqlItem.ProcessName;
					// The process-only case sets ThreadID to -1. The thread-only case instead sets
					// Process to null. The three process and thread cases differ only in which of
					// these two fields take the row's values.
					newFilter.ThreadID = -1;
					AddSqlFilter( newFilter );
					break;
				}
				case "Filter on Thread ID":
				{
					CombinedSqlProfilingEvent sqlItem = GetFocusedSqlItem();
					if( sqlItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter();
					newFilter.Process = null;
					newFilter.ThreadID = sqlItem.ThreadID;
					AddSqlFilter( newFilter );
					break;
				}
				case "Filter on Process and Thread ID":
				{
					CombinedSqlProfilingEvent sqlItem = GetFocusedSqlItem();
					if( sqlItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.SqlProcessGridFilter();
					newFilter.Process = sqlItem.ProcessName;
					newFilter.ThreadID = sqlItem.ThreadID;
					AddSqlFilter( newFilter );
					break;
				}
				case "Filter on Database":
				{
					CombinedSqlProfilingEvent sqlItem = GetFocusedSqlItem();
					if( sqlItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.SqlDatabaseGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.SqlDatabaseGridFilter();
					newFilter.Database = sqlItem.DatabaseName;
					AddSqlFilter( newFilter );
					break;
				}
				// The only filter here that does not need a focused row.
				case "Show Errors":
				{
					Brareza.Profiling.Framework.GridFilters.SqlErrorsGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.SqlErrorsGridFilter();
					AddSqlFilter( newFilter );
					break;
				}
				case "Overlapping Events":
				{
					DateTime startTime;
					DateTime endTime;
					// Filters are added only when a period is selected. The code filter goes in
					// first and the SQL filter last; the code grid's handler uses the reverse
					// order.
					if ( GetSelectedSqlPeriod( out startTime, out endTime ) )
					{
						SetCodeTimeRestrictionFilter(startTime, endTime);
						SetSqlTimeRestrictionFilter(startTime, endTime);
					}
					break;
				}
				// The early return below has the same effect as break, because nothing follows the
				// switch.
				case "Show Transaction":
				{
					// Get the transaction ID from the selected SQL item.
					CombinedSqlProfilingEvent sqlItem = GetFocusedSqlItem();

					// Don't do anything if the user had not selected something yet or if the selection did not have
					// a transaction ID.
					if( sqlItem == null || sqlItem.TransactionID == null || sqlItem.TransactionID.Length == 0 )
						return;

					// Any existing optional query is kept and the transaction test is ORed onto
					// it. Single quotes in the ID are doubled so it stays inside the literal. For
					// example, an existing "Trace.Duration > 100" and an ID of ab'c give
					// "(Trace.Duration > 100) OR Trace.TransactionID = 'ab''c'".
					string filter = ProfilerApplication.CurrentApplication.UIModule.SqlTransform.OptionalFilterQuery;
					if( filter == null || filter.Length == 0 )
						filter = "Trace.TransactionID = '" + sqlItem.TransactionID.Replace( "'", "''" ) + "'";
					else
						filter = "(" + filter + ") OR Trace.TransactionID = '" + sqlItem.TransactionID.Replace( "'", "''" ) + "'";

					// Unlike the other cases, this one goes through SetSqlFilter as a text query
					// rather than adding a typed grid filter.
					SetSqlFilter( filter );
					
					break;
				}
			}
		}

		/// <summary>
		/// Each call adds a new time period filter. Earlier ones stay in the collection.
		/// </summary>
		internal void SetSqlTimeRestrictionFilter(DateTime start, DateTime end)
		{
			var sqlFilter = new SqlTimePeriodGridFilter();
			sqlFilter.StartTime = start;
			sqlFilter.EndTime = end;
			AddSqlFilter(sqlFilter);
		}

		/// <summary>
		/// Code counterpart of SetSqlTimeRestrictionFilter. It also adds a filter on every call.
		/// </summary>
		internal void SetCodeTimeRestrictionFilter(DateTime start, DateTime end)
		{
			var codeFilter = new CodeTimePeriodGridFilter();
			codeFilter.StartTime = start;
			codeFilter.EndTime = end;
			AddCodeFilter(codeFilter);
		}

		/// <summary>
		/// Applies the same period to both grids.
		/// </summary>
		internal void SetTimeRestrictionFilter(DateTime start, DateTime end)
		{
			// The filter for the grid on the selected tab is added last. With the code tab
			// selected, the code filter follows the SQL one; otherwise the SQL filter comes last.
			if (gridTabs.SelectedTab == tabCode)
			{
				SetSqlTimeRestrictionFilter(start, end);
				SetCodeTimeRestrictionFilter(start, end);
			}
			else
			{
				SetCodeTimeRestrictionFilter(start, end);
				SetSqlTimeRestrictionFilter(start, end);
			}
		}

		/// <summary>
		/// Same dispatch-by-text scheme as the SQL handler, for the code grid.
		/// </summary>
		private void CodeSmartFilterClickHandler( object sender, System.EventArgs e )
		{
			MenuItem menuItem = (MenuItem)sender;
			switch( menuItem.Text )
			{
				case "Smart Grid Filters...":
				{
					ToggleSmartFilters(!menuItem.Checked);
					break;
				}
				case "Clear Smart Code Filters":
				{
					lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
						ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Clear();
					break;
				}
				case "Filter on Process":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter();
					newFilter.Process = codeItem.ProcessName;
					newFilter.ThreadID = -1;
					AddCodeFilter( newFilter );
					break;
				}
				case "Filter on Thread ID":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter();
					newFilter.Process = null;
					newFilter.ThreadID = codeItem.ThreadID;
					AddCodeFilter( newFilter );
					break;
				}
				case "Filter on Process and Thread ID":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.CodeProcessGridFilter();
					newFilter.Process = codeItem.ProcessName;
					newFilter.ThreadID = codeItem.ThreadID;
					AddCodeFilter( newFilter );
					break;
				}
				case "Filter on Category":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.CodeCategoryGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.CodeCategoryGridFilter();
					newFilter.Category = codeItem.Category;
					// A null SubCategory gives a category-only filter. The next case fills both
					// fields from the row.
					newFilter.SubCategory = null;
					AddCodeFilter( newFilter );
					break;
				}
				case "Filter on Category and Sub-Category":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem == null )
						break;
					Brareza.Profiling.Framework.GridFilters.CodeCategoryGridFilter newFilter =
						new Brareza.Profiling.Framework.GridFilters.CodeCategoryGridFilter();
					newFilter.Category = codeItem.Category;
					newFilter.SubCategory = codeItem.SubCategory;
					AddCodeFilter( newFilter );
					break;
				}
				case "Overlapping Events":
				{
					DateTime startTime;
					DateTime endTime;
					// Mirror of the SQL grid case, with the code filter added last.
					if ( GetSelectedCodePeriod( out startTime, out endTime ) )
					{
						SetSqlTimeRestrictionFilter(startTime, endTime);
						SetCodeTimeRestrictionFilter(startTime, endTime);
					}
					break;
				}
				case "Show SQL":
				{
					CombinedCodeProfilingEvent codeItem = GetFocusedCodeItem();
					if( codeItem != null )
					{
						Brareza.Profiling.Framework.GridFilters.SqlCodeEventGridFilter newFilter =
							new Brareza.Profiling.Framework.GridFilters.SqlCodeEventGridFilter();
						// The event ID is turned into text with the "B" format string before being
						// stored in the SQL filter. The view then switches to the SQL tab so the
						// matching rows are shown.
						newFilter.EventID = codeItem.EventID.ToString("B");
						AddSqlFilter( newFilter );
						gridTabs.SelectedTab = tabSql;
					}
					break;
				}
			}
		}

		/// <summary>
		/// Passes the inverse of the menu check, so the menu item acts as a show/hide toggle.
		/// </summary>
		private void gridFiltersItem_Click(object sender, System.EventArgs e)
		{

			ToggleSmartFilters(!gridFiltersItem.Checked);
		}

		/// <summary>
		/// The form is created lazily, and its Closed handler clears the field. After a close, the
		/// next call builds a new form, while a hidden form is just shown again. The toolbar and
		/// menu states are set on both paths.
		/// </summary>
		private void ShowGridFiltersForm()
		{
			if( gridFiltersForm == null )
			{
				gridFiltersForm = new GridFiltersForm();
				gridFiltersForm.Closed += new EventHandler(gridFiltersForm_Closed);
				gridFiltersForm.MainForm = this;
				gridFiltersForm.Show();
			}
			else
			{
				gridFiltersForm.Show();
			}
			toolBarSmartFilters.Pushed = true;
			gridFiltersItem.Checked = true;
		}

		/// <summary>
		/// Hiding keeps the instance for reuse. With no form, the toolbar and menu states are left
		/// as they are.
		/// </summary>
		private void HideGridFiltersForm()
		{
			if( gridFiltersForm != null )
			{
				gridFiltersForm.Hide();
				toolBarSmartFilters.Pushed = false;
				gridFiltersItem.Checked = false;
			}
		}

		/// <summary>
		/// Clearing the field is what makes ShowGridFiltersForm create a new form after the user
		/// closes this one.
		/// </summary>
		private void gridFiltersForm_Closed(object sender, EventArgs e)
		{
			gridFiltersForm = null;
			toolBarSmartFilters.Pushed = false;
			gridFiltersItem.Checked = false;
		}

		/// <summary>
		/// Does nothing when there is no GC transform. Null or whitespace-only text means "remove
		/// the advanced filter". Other text is trimmed: "  Sender = 'x' " becomes "Sender = 'x'".
		/// </summary>
		public void SetGCFilter(string optionalFilter, bool enableOverride )
		{
			if( ProfilerApplication.CurrentApplication.UIModule.GCTransform != null )
			{
				if( optionalFilter == null || optionalFilter.Trim().Length == 0 )
					optionalFilter = null;
				else
					optionalFilter = optionalFilter.Trim();

				// Only the first advanced filter found is used. The lock covers only the search,
				// and the later add or remove takes the lock again.
				Brareza.Profiling.Framework.GridFilters.GCAdvancedGridFilter advancedFilter = null;
				lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
				{
					GridFilterCollection filters = ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters;
					foreach (GridFilter currFilter in filters)
					{
						if (currFilter is Brareza.Profiling.Framework.GridFilters.GCAdvancedGridFilter )
						{
							advancedFilter = (GCAdvancedGridFilter)currFilter;
							break;
						}
					}
				}

				if( optionalFilter != null )
				{
					if( advancedFilter == null )
					{
						advancedFilter = new Brareza.Profiling.Framework.GridFilters.GCAdvancedGridFilter();
						advancedFilter.WhereClause = optionalFilter;
						lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
							ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Add( advancedFilter );
					}
					else
					{

						// An existing filter is updated through its option named "WhereClause",
						// not through the property. It is then re-enabled in case it had been
						// switched off.
						foreach( Brareza.Profiling.Framework.GridFilters.GridFilterOption option in advancedFilter.GetOptions() )
						{
							if( option.Name == "WhereClause" )
							{
								option.SetValue( advancedFilter, optionalFilter);
								break;
							}
						}
						advancedFilter.Enabled = true;
					}

					// This can only set the override to true. Nothing in this method turns it back
					// off.
					if( enableOverride )
						ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilterOverride = true;
				}
				else if( advancedFilter != null )
				{
					// Empty text with an existing advanced filter removes it. Empty text with none
					// changes nothing in the collection, but the grid is still repainted below.
					lock( ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters )
						ProfilerApplication.CurrentApplication.UIModule.GCTransform.GridFilters.Remove( advancedFilter );
				}
				// Repaints whether the filters changed or not.
				gridGC.InvalidateDataAndHighlighting();

				// Clear out trace and timing text if the GC tab is selected.
				if( gridTabs.SelectedTab == tabGC )
				{
					threadLabel.Text = string.Empty;
					timingLabel.Text = string.Empty;
					traceText.Text = string.Empty;
				}

				// The toolbar button and menu check are reset from the filters window's real
				// visibility, not from any earlier state.
				bool gridFiltersFormVisible = gridFiltersForm != null && gridFiltersForm.Visible == true;
				this.toolBarSmartFilters.Pushed = gridFiltersFormVisible;
				gridFiltersItem.Checked = gridFiltersFormVisible;

				statusBar.Invalidate();
			}
		}
		/// <summary>
		/// Passes false, so the grid filter override is left as it is.
		/// </summary>
		public void SetGCFilter( string optionalFilter )
		{
			// This overload is provided for compat with the old calling method.
			SetGCFilter( optionalFilter, false );
		}
		/// <summary>
		/// Same steps as SetGCFilter, applied to the code transform and the code grid.
		/// </summary>
		public void SetCodeFilter( string optionalFilter, bool enableOverride )
		{
			if( ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null )
			{
				if( optionalFilter == null || optionalFilter.Trim().Length == 0 )
					optionalFilter = null;
				else
					optionalFilter = optionalFilter.Trim();

				Brareza.Profiling.Framework.GridFilters.CodeAdvancedGridFilter advancedFilter = null;
				lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
				{
					GridFilterCollection filters = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters;
					foreach (GridFilter currFilter in filters)
					{
						if (currFilter is Brareza.Profiling.Framework.GridFilters.CodeAdvancedGridFilter )
						{
							advancedFilter = (CodeAdvancedGridFilter)currFilter;
							break;
						}
					}
				}

				if( optionalFilter != null )
				{
					if( advancedFilter == null )
					{
						advancedFilter = new Brareza.Profiling.Framework.GridFilters.CodeAdvancedGridFilter();
						advancedFilter.WhereClause = optionalFilter;
						lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
							ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Add( advancedFilter );
					}
					else
					{
						foreach( Brareza.Profiling.Framework.GridFilters.GridFilterOption option in advancedFilter.GetOptions() )
						{
							if( option.Name == "WhereClause" )
							{
								option.SetValue( advancedFilter, optionalFilter);
								break;
							}
						}
						advancedFilter.Enabled = true;

					}

					if( enableOverride )
						ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilterOverride = true;
				}
				else if( advancedFilter != null )
				{
					lock( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters )
						ProfilerApplication.CurrentApplication.UIModule.CodeTransform.GridFilters.Remove( advancedFilter );
				}
				gridCode.InvalidateDataAndHighlighting();

				// Clear out trace and timing text if the code tab is selected.
				if( gridTabs.SelectedTab == tabCode )
				{
					threadLabel.Text = string.Empty;
					timingLabel.Text = string.Empty;
					traceText.Text = string.Empty;
				}
				// The code block tree is cleared whichever tab is selected, unlike the labels
				// above.
				codeBlockTree.Nodes.Clear();

				bool gridFiltersFormVisible = gridFiltersForm != null && gridFiltersForm.Visible == true;
				this.toolBarSmartFilters.Pushed = gridFiltersFormVisible;
				gridFiltersItem.Checked = gridFiltersFormVisible;

				statusBar.Invalidate();
			}
		}
		/// <summary>
		/// Passes false, so the grid filter override is left as it is.
		/// </summary>
		public void SetCodeFilter( string optionalFilter )
		{
			// This overload is provided for compat with the old calling method.
			SetCodeFilter( optionalFilter, false );
		}

		/// <summary>
		/// Runs on each change to the SQL filter collection. It repaints only the SQL grid and the
		/// status bar.
		/// </summary>
		private void SqlFiltersChanged( Brareza.Profiling.Framework.GridFilters.GridFilterCollection sender, Brareza.Profiling.Framework.GridFilters.GridFilterCollectionChangedEventArgs e )
		{
			gridSql.InvalidateDataAndHighlighting();
			statusBar.Invalidate();
		}

		/// <summary>
		/// Runs on each change to the code filter collection. It repaints only the code grid and
		/// the status bar.
		/// </summary>
		private void CodeFiltersChanged( Brareza.Profiling.Framework.GridFilters.GridFilterCollection sender, Brareza.Profiling.Framework.GridFilters.GridFilterCollectionChangedEventArgs e )
		{
			gridCode.InvalidateDataAndHighlighting();
			statusBar.Invalidate();
		}
		/// <summary>
		/// Runs on each change to the GC filter collection. It repaints only the GC grid and the
		/// status bar.
		/// </summary>
		private void GCFiltersChanged( Brareza.Profiling.Framework.GridFilters.GridFilterCollection sender, Brareza.Profiling.Framework.GridFilters.GridFilterCollectionChangedEventArgs e )
		{
			gridGC.InvalidateDataAndHighlighting();
			statusBar.Invalidate();
		}
		/// <summary>
		/// Only the code grid is repainted when the override changes. The SQL and GC grids are not
		/// invalidated here.
		/// </summary>
		private void GridFiltersOverrideChanged( object sender, System.EventArgs e )
		{
			gridCode.InvalidateDataAndHighlighting();
			statusBar.Invalidate();
		}
	}
}
