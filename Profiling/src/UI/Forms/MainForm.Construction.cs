/*
 * Builds the main profiler window and ties it to the application's UI module. The constructor
 * creates the three virtual stores, registers the form as the module's MainForm, builds the SQL,
 * code and GC grids and the reports menu, subscribes to the transforms' grid filter events and
 * starts the refresh timer. Dispose undoes the registration and subscriptions, but only while the
 * module still points at this form. ResyncGrid compares a transform's FilteredVersion with the
 * per-grid version kept in this form's state and reloads a grid only when the two differ.
 */
namespace Brareza.Profiling.UI.Forms
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;
	using Brareza.Diagnostics.UI.Forms;
	using Brareza.Profiling.Framework;
	using Brareza.Profiling.Framework.GridFilters;
	using Brareza.Profiling.Framework.Modules;

	/// <summary>
	/// The main form's construction, disposal and state.
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>
		/// Registers the form with the UI module, which creates the data store transforms the
		/// grids show, then builds the grids and the reports menu, follows the grid filters and
		/// starts the refresh timer.
		/// </summary>
		public MainForm()
		{
			// InitializeComponent must come first, because the steps below use controls it
			// creates, such as gridTabs, checkForUpdatesItem and refreshTimer.
			InitializeComponent();

			// Each store is handed this form, and all three exist before the module learns of the
			// form or any grid is set up.
			sqlVirtualStore = new SqlVirtualStore(this);
			codeVirtualStore = new CodeVirtualStore(this);
			gcVirtualStore = new GCVirtualStore(this);

			// Dispose looks up the same UIModule again and checks MainForm == this to decide
			// whether to unsubscribe.
			UIModule uiModule = ProfilerApplication.CurrentApplication.UIModule;
			uiModule.MainForm = this;

			InitializeSqlGrid();
			InitializeCodeGrid();
			InitializeGCGrid();
			InitializeReports();

			// This is done after the grids and reports are built, so no filter change handler can
			// run before they exist.
			SubscribeFilterEvents(uiModule, true);

			// The detail panes of the selected tab; the message inspector's tree would otherwise
			// cover the SQL text.
			gridTabs_SelectedIndexChanged(gridTabs, EventArgs.Empty);

			// Replaces the designer's default of Checked = true with the stored setting.
			checkForUpdatesItem.Checked = RegistrySettings.CheckForUpdates;
			UpdateDisplay();

			// Started last, once the form is fully set up; the designer gives it a 500 ms
			// interval, and Dispose stops it before anything else.
			refreshTimer.Start();
		}

		/// <summary>
		/// Adds or removes this form's handlers on the grid filter collections and override
		/// flags of the UI module's transforms.
		/// </summary>
		private void SubscribeFilterEvents(UIModule uiModule, bool subscribe)
		{
			// Each call builds new delegates. Removal in the false branch still detaches the ones
			// added earlier, because delegates for the same method on the same instance compare
			// equal.
			GridFilterCollectionChangedEventHandler sqlFiltersChanged = new GridFilterCollectionChangedEventHandler(SqlFiltersChanged);
			GridFilterCollectionChangedEventHandler codeFiltersChanged = new GridFilterCollectionChangedEventHandler(CodeFiltersChanged);
			GridFilterCollectionChangedEventHandler gcFiltersChanged = new GridFilterCollectionChangedEventHandler(GCFiltersChanged);
			// One handler is shared by the override flags of all three transforms.
			EventHandler overrideChanged = new EventHandler(GridFiltersOverrideChanged);

			if (subscribe)
			{
				uiModule.SqlTransform.GridFilters.CollectionChanged += sqlFiltersChanged;
				uiModule.CodeTransform.GridFilters.CollectionChanged += codeFiltersChanged;
				uiModule.GCTransform.GridFilters.CollectionChanged += gcFiltersChanged;
				uiModule.SqlTransform.GridFilterOverrideChanged += overrideChanged;
				uiModule.CodeTransform.GridFilterOverrideChanged += overrideChanged;
				uiModule.GCTransform.GridFilterOverrideChanged += overrideChanged;
			}
			else
			{
				uiModule.SqlTransform.GridFilters.CollectionChanged -= sqlFiltersChanged;
				uiModule.CodeTransform.GridFilters.CollectionChanged -= codeFiltersChanged;
				uiModule.GCTransform.GridFilters.CollectionChanged -= gcFiltersChanged;
				uiModule.SqlTransform.GridFilterOverrideChanged -= overrideChanged;
				uiModule.CodeTransform.GridFilterOverrideChanged -= overrideChanged;
				uiModule.GCTransform.GridFilterOverrideChanged -= overrideChanged;
			}
		}

		/// <summary>
		/// Once a transform has filtered its rows after a filter change, the grid drops the rows it
		/// kept and reads them again.
		/// </summary>
		private static void ResyncGrid(Brareza.Diagnostics.UI.Controls.WindowGrid grid, ProfilerDataStoreTransform transform, ref int filteredVersion)
		{
			// A null transform or an unchanged version leaves the grid as is. For example, if the
			// transform reports FilteredVersion 7 while the caller's field holds 6, the field is
			// set to 7 and the grid is invalidated once. Later calls then do nothing until the
			// version changes again.
			if (transform != null && transform.FilteredVersion != filteredVersion)
			{
				// The ref parameter writes the new version back to the caller's field, such as
				// sqlFilteredVersion, so each grid keeps its own record.
				filteredVersion = transform.FilteredVersion;
				grid.InvalidateDataAndHighlighting();
			}
		}

		/// <summary>
		/// Stops the timer, leaves the UI module and unloads the message inspector's domain.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The managed cleanup runs only on an explicit Dispose, not from a finalizer, because
			// it touches other objects.
			if (disposing)
			{
				// Stopping the timer first keeps further ticks from reaching a form that is being
				// torn down.
				refreshTimer.Stop();

				UIModule uiModule = ProfilerApplication.CurrentApplication.UIModule;
				// If another form has since registered itself as MainForm, this one leaves the
				// module and its subscriptions untouched. Only the registered form unsubscribes
				// and clears the slot.
				if (uiModule.MainForm == this)
				{
					SubscribeFilterEvents(uiModule, false);
					uiModule.MainForm = null;
				}

				if (inspectDomain != null)
				{
					// The field is cleared after unloading so that a second Dispose call does not
					// try to unload the same domain again.
					AppDomain.Unload(inspectDomain);
					inspectDomain = null;
				}

				if (components != null)
					components.Dispose();
			}
			// This call runs whether or not disposing is true.
			base.Dispose(disposing);
		}

		#region State
		/// <summary>
		/// Shown by the message inspector for a null value.
		/// </summary>
		private const string NullString = "(NULL)";

		/// <summary>
		/// Matches the 8-4-4-4-12 hex digit form in either letter case, without surrounding braces;
		/// both regexes below are built from it.
		/// </summary>
		private static readonly string GuidPattern = "([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})";

		/// <summary>
		/// Splits the SQL text around GUIDs; the group keeps each GUID among the pieces.
		/// </summary>
		private Regex guidRegex = new Regex(GuidPattern);
		/// <summary>
		/// Finds GUIDs in code block parameters on the tree-building threads.
		/// </summary>
		private Regex guidRegexAsync = new Regex(GuidPattern);
		private string pendingGuidLookup;

		private GridFiltersForm gridFiltersForm;
		private ItemBrowser itemBrowser;
		private bool configurationWizardShown;
		private bool profilingActive;

		private string lastSqlFilter;
		private string lastCodeFilter;
		private string lastGCFilter;

		/// <summary>
		/// The transforms' FilteredVersion each grid shows.
		/// </summary>
		private int sqlFilteredVersion;
		/// <summary>
		/// These version fields start at zero, so the first ResyncGrid call reloads a grid only if
		/// its transform's FilteredVersion is already nonzero.
		/// </summary>
		private int codeFilteredVersion;
		private int gcFilteredVersion;

		private SqlVirtualStore sqlVirtualStore;
		private CodeVirtualStore codeVirtualStore;
		private GCVirtualStore gcVirtualStore;
		/// <summary>
		/// The three header lists are created with the form, so they are non-null before any grid
		/// setup runs.
		/// </summary>
		private ArrayList sqlColumnHeaders = new ArrayList();
		private ArrayList codeColumnHeaders = new ArrayList();
		private ArrayList gcColumnHeaders = new ArrayList();

		private bool sqlUpdateRequired;
		private bool codeUpdateRequired;
		private bool gcUpdateRequired;
		private int gridSqlUpdateCounter;
		private int gridCodeUpdateCounter;
		private int gridGCUpdateCounter;

		private Guid selectedSqlOperationID;
		private Guid[] selectedSqlOperationCodeBlocks;
		private Guid selectedCodeEventID;
		private Guid selectedGCEventID;
		private AppDomain inspectDomain;

		private string findString;
		private bool findRegex;
		private bool findMatchCase;
		private Regex findRegexCompiled;
		/// <summary>
		/// Marked volatile so that a flag written on one thread is seen by code reading it on
		/// another thread without a lock.
		/// </summary>
		private volatile bool asyncFindActive;
		private volatile bool asyncFindCancel;

		/// <summary>
		/// One colour per source; the designer sets performanceGraph to three sources.
		/// </summary>
		private Color sqlGraphColor = Color.Yellow;
		private Color codeGraphColor = Color.Lime;
		private Color gcGraphColor = Color.Cyan;
		#endregion

		#region Components
		/// <summary>
		/// Created in InitializeComponent, which registers the timer, main menu, image list and GC
		/// context menu strip with it, so disposing it in Dispose frees them.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private Brareza.Diagnostics.UI.Controls.WindowGrid gridSql;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem fileMenu;
		private System.Windows.Forms.MenuItem newProjectItem;
		private System.Windows.Forms.MenuItem openProjectItem;
		private System.Windows.Forms.MenuItem saveProjectItem;
		private System.Windows.Forms.MenuItem saveProjectAsItem;
		private System.Windows.Forms.MenuItem menuItem8;
		private System.Windows.Forms.MenuItem importBufferItem;
		private System.Windows.Forms.MenuItem exportBufferItem;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem exitItem;
		private System.Windows.Forms.MenuItem profilingMenu;
		private System.Windows.Forms.MenuItem beginItem;
		private System.Windows.Forms.MenuItem startBothItem;
		private System.Windows.Forms.MenuItem menuItem10;
		private System.Windows.Forms.MenuItem startSqlItem;
		private System.Windows.Forms.MenuItem startCodeItem;
		private System.Windows.Forms.MenuItem startPerfItem;
		private System.Windows.Forms.MenuItem endItem;
		private System.Windows.Forms.MenuItem menuItem11;
		private System.Windows.Forms.MenuItem clearTraceItem;
		private System.Windows.Forms.MenuItem clearBothItem;
		private System.Windows.Forms.MenuItem menuItem12;
		private System.Windows.Forms.MenuItem clearSqlItem;
		private System.Windows.Forms.MenuItem clearCodeItem;
		private System.Windows.Forms.MenuItem clearGCItem;
		private System.Windows.Forms.MenuItem optionsMenu;
		private System.Windows.Forms.MenuItem wizardItem;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem basicFilterItem;
		private System.Windows.Forms.MenuItem filterItem;
		private System.Windows.Forms.MenuItem categoryFiltersItem;
		private System.Windows.Forms.MenuItem gridFiltersItem;
		private System.Windows.Forms.MenuItem menuItem14;
		private System.Windows.Forms.MenuItem countersItem;
		private System.Windows.Forms.MenuItem menuItem7;
		private System.Windows.Forms.MenuItem consoleItem;
		private System.Windows.Forms.MenuItem realTimeItem;
		private System.Windows.Forms.MenuItem reportsMenu;
		private System.Windows.Forms.MenuItem noReportsItem;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem browseReportsItem;
		private System.Windows.Forms.MenuItem openResultsItem;
		private System.Windows.Forms.MenuItem menuItem3;
		private System.Windows.Forms.MenuItem customQueryItem;
		private System.Windows.Forms.MenuItem itemBrowserItem;
		private System.Windows.Forms.MenuItem activeQueriesItem;
		private System.Windows.Forms.MenuItem chartItem;
		private System.Windows.Forms.MenuItem helpMenu;
		private System.Windows.Forms.MenuItem aboutItem;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem checkForUpdatesNowItem;
		private System.Windows.Forms.MenuItem checkForUpdatesItem;
		private System.Windows.Forms.StatusBar statusBar;
		private System.Windows.Forms.StatusBarPanel statusPanel;
		private System.Windows.Forms.StatusBarPanel countPanel;
		/// <summary>
		/// Owner-drawn through statusBar_DrawItem at a fixed 20-pixel width; its tooltip says that
		/// smart grid filters are active.
		/// </summary>
		private System.Windows.Forms.StatusBarPanel advancedFilterPanel;
		private System.Windows.Forms.OpenFileDialog openProjectDialog;
		private System.Windows.Forms.SaveFileDialog saveProjectDialog;
		private System.Windows.Forms.Timer refreshTimer;
		/// <summary>
		/// splitter sits between the grid area and the bottom detail panel, and splitter1 sits
		/// between the grids and the right-hand graph panel. Both keep at least 100 pixels on each
		/// side.
		/// </summary>
		private Brareza.Diagnostics.UI.Controls.HandleSplitter splitter;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.TreeView reflectionTree;
		private System.Windows.Forms.ContextMenuStrip gcTraceContext;
		private System.Windows.Forms.ToolStripMenuItem copyToClipboardToolStripMenuItem;
		private System.Windows.Forms.ImageList imageList;
		private System.Windows.Forms.TreeView codeBlockTree;
		private System.Windows.Forms.ContextMenu codeTraceContext;
		private System.Windows.Forms.MenuItem codeTraceZoomToItem;
		private System.Windows.Forms.MenuItem codeTraceItemBrowserItem;
		private System.Windows.Forms.MenuItem codeTraceWebBrowserItem;
		private System.Windows.Forms.MenuItem codeTraceClipboardItem;
		private Brareza.Diagnostics.UI.Controls.RichTextBoxEx sqlText;
		private System.Windows.Forms.Panel panel3;
		/// <summary>
		/// Hidden by default, along with its T, Tn and D range boxes and the Move to Parent button.
		/// </summary>
		private System.Windows.Forms.Panel codeTreePanel;
		private System.Windows.Forms.TextBox textDMax;
		private System.Windows.Forms.TextBox textDMin;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox textTNMax;
		private System.Windows.Forms.TextBox textTNMin;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textTMax;
		private System.Windows.Forms.TextBox textTMin;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button buttonParent;
		private System.Windows.Forms.Button buttonFindCodeBlock;
		private System.Windows.Forms.CheckBox lookupGuidsCheck;
		private System.Windows.Forms.Label timingLabel;
		private Brareza.Diagnostics.UI.Controls.HandleSplitter splitter1;
		private System.Windows.Forms.ToolBar toolBar;
		private System.Windows.Forms.ToolBarButton toolBarNew;
		private System.Windows.Forms.ToolBarButton toolBarOpen;
		private System.Windows.Forms.ToolBarButton toolBarSave;
		private System.Windows.Forms.ToolBarButton toolBarDivider2;
		private System.Windows.Forms.ToolBarButton toolBarStart;
		/// <summary>
		/// Drop-down menu of toolBarStart. Its items reuse the main menu's Click handlers, except
		/// the GC item, which has its own handler.
		/// </summary>
		private System.Windows.Forms.ContextMenu startMenu;
		private System.Windows.Forms.MenuItem startBothContextItem;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem startSqlContextItem;
		private System.Windows.Forms.MenuItem startCodeContextItem;
		private System.Windows.Forms.MenuItem startGCContextItem;
		private System.Windows.Forms.MenuItem startPerfContextItem;
		private System.Windows.Forms.ToolBarButton toolBarStop;
		private System.Windows.Forms.ToolBarButton toolBarDivider4;
		private System.Windows.Forms.ToolBarButton toolBarClear;
		private System.Windows.Forms.ToolBarButton toolBarDivider1;
		private System.Windows.Forms.ToolBarButton toolBarFilters;
		private System.Windows.Forms.ToolBarButton toolBarCategoryFilters;
		private System.Windows.Forms.ToolBarButton toolBarSmartFilters;
		private System.Windows.Forms.ToolBarButton toolBarDivider3;
		private System.Windows.Forms.ToolBarButton toolBarBrowseReports;
		private System.Windows.Forms.ToolBarButton toolBarItemBrowser;
		private System.Windows.Forms.ToolBarButton toolBarActiveQueries;
		private System.Windows.Forms.ToolBarButton toolBarCharting;
		private System.Windows.Forms.ToolBarButton toolBarEmail;
		private System.Windows.Forms.Panel panel4;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.CheckBox regexCheck;
		private System.Windows.Forms.CheckBox caseCheck;
		private System.Windows.Forms.Button findPrevious;
		private System.Windows.Forms.Button findNext;
		private System.Windows.Forms.Label findLabel;
		private System.Windows.Forms.TextBox findText;
		/// <summary>
		/// The tabs run SQL, Code, GC. The constructor calls gridTabs_SelectedIndexChanged with the
		/// initial selection so that the detail panes match it.
		/// </summary>
		private System.Windows.Forms.TabControl gridTabs;
		private System.Windows.Forms.TabPage tabSql;
		private System.Windows.Forms.TabPage tabCode;
		private Brareza.Diagnostics.UI.Controls.WindowGrid gridCode;
		private System.Windows.Forms.TabPage tabGC;
		private Brareza.Diagnostics.UI.Controls.WindowGrid gridGC;
		private System.Windows.Forms.OpenFileDialog openReportPack;
		private System.Windows.Forms.ContextMenu stackTraceMenu;
		private System.Windows.Forms.MenuItem reflectorItem;
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.Panel infoPanel;
		private Brareza.Diagnostics.UI.Controls.RichTextBoxEx traceText;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Label threadLabel;
		private System.Windows.Forms.Panel panel7;
		private System.Windows.Forms.Panel graphPanel;
		private Brareza.Diagnostics.UI.Controls.PerformanceGraph performanceGraph;
		private System.Windows.Forms.OpenFileDialog openReportResults;
		#endregion
	}
}
