namespace Brareza.Profiling.UI.Forms {
	partial class MainForm {
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			Brareza.Diagnostics.UI.Controls.BookmarkManager bookmarkManager1 = new Brareza.Diagnostics.UI.Controls.BookmarkManager();
			Brareza.Diagnostics.UI.Controls.BookmarkManager bookmarkManager2 = new Brareza.Diagnostics.UI.Controls.BookmarkManager();
			Brareza.Diagnostics.UI.Controls.BookmarkManager bookmarkManager3 = new Brareza.Diagnostics.UI.Controls.BookmarkManager();
			this.gridSql = new Brareza.Diagnostics.UI.Controls.WindowGrid();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.fileMenu = new System.Windows.Forms.MenuItem();
			this.newProjectItem = new System.Windows.Forms.MenuItem();
			this.openProjectItem = new System.Windows.Forms.MenuItem();
			this.saveProjectItem = new System.Windows.Forms.MenuItem();
			this.saveProjectAsItem = new System.Windows.Forms.MenuItem();
			this.menuItem8 = new System.Windows.Forms.MenuItem();
			this.importBufferItem = new System.Windows.Forms.MenuItem();
			this.exportBufferItem = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.exitItem = new System.Windows.Forms.MenuItem();
			this.profilingMenu = new System.Windows.Forms.MenuItem();
			this.beginItem = new System.Windows.Forms.MenuItem();
			this.startBothItem = new System.Windows.Forms.MenuItem();
			this.menuItem10 = new System.Windows.Forms.MenuItem();
			this.startSqlItem = new System.Windows.Forms.MenuItem();
			this.startCodeItem = new System.Windows.Forms.MenuItem();
			this.startPerfItem = new System.Windows.Forms.MenuItem();
			this.endItem = new System.Windows.Forms.MenuItem();
			this.menuItem11 = new System.Windows.Forms.MenuItem();
			this.clearTraceItem = new System.Windows.Forms.MenuItem();
			this.clearBothItem = new System.Windows.Forms.MenuItem();
			this.menuItem12 = new System.Windows.Forms.MenuItem();
			this.clearSqlItem = new System.Windows.Forms.MenuItem();
			this.clearCodeItem = new System.Windows.Forms.MenuItem();
			this.clearGCItem = new System.Windows.Forms.MenuItem();
			this.optionsMenu = new System.Windows.Forms.MenuItem();
			this.wizardItem = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.basicFilterItem = new System.Windows.Forms.MenuItem();
			this.filterItem = new System.Windows.Forms.MenuItem();
			this.categoryFiltersItem = new System.Windows.Forms.MenuItem();
			this.gridFiltersItem = new System.Windows.Forms.MenuItem();
			this.menuItem14 = new System.Windows.Forms.MenuItem();
			this.countersItem = new System.Windows.Forms.MenuItem();
			this.menuItem7 = new System.Windows.Forms.MenuItem();
			this.consoleItem = new System.Windows.Forms.MenuItem();
			this.realTimeItem = new System.Windows.Forms.MenuItem();
			this.reportsMenu = new System.Windows.Forms.MenuItem();
			this.noReportsItem = new System.Windows.Forms.MenuItem();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.browseReportsItem = new System.Windows.Forms.MenuItem();
			this.openResultsItem = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.customQueryItem = new System.Windows.Forms.MenuItem();
			this.itemBrowserItem = new System.Windows.Forms.MenuItem();
			this.activeQueriesItem = new System.Windows.Forms.MenuItem();
			this.chartItem = new System.Windows.Forms.MenuItem();
			this.helpMenu = new System.Windows.Forms.MenuItem();
			this.aboutItem = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.checkForUpdatesNowItem = new System.Windows.Forms.MenuItem();
			this.checkForUpdatesItem = new System.Windows.Forms.MenuItem();
			this.statusBar = new System.Windows.Forms.StatusBar();
			this.statusPanel = new System.Windows.Forms.StatusBarPanel();
			this.countPanel = new System.Windows.Forms.StatusBarPanel();
			this.advancedFilterPanel = new System.Windows.Forms.StatusBarPanel();
			this.openProjectDialog = new System.Windows.Forms.OpenFileDialog();
			this.saveProjectDialog = new System.Windows.Forms.SaveFileDialog();
			this.refreshTimer = new System.Windows.Forms.Timer(this.components);
			this.splitter = new Brareza.Diagnostics.UI.Controls.HandleSplitter();
			this.panel2 = new System.Windows.Forms.Panel();
			this.reflectionTree = new System.Windows.Forms.TreeView();
			this.gcTraceContext = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.copyToClipboardToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.codeBlockTree = new System.Windows.Forms.TreeView();
			this.codeTraceContext = new System.Windows.Forms.ContextMenu();
			this.codeTraceZoomToItem = new System.Windows.Forms.MenuItem();
			this.codeTraceItemBrowserItem = new System.Windows.Forms.MenuItem();
			this.codeTraceWebBrowserItem = new System.Windows.Forms.MenuItem();
			this.codeTraceClipboardItem = new System.Windows.Forms.MenuItem();
			this.sqlText = new Brareza.Diagnostics.UI.Controls.RichTextBoxEx();
			this.panel3 = new System.Windows.Forms.Panel();
			this.codeTreePanel = new System.Windows.Forms.Panel();
			this.textDMax = new System.Windows.Forms.TextBox();
			this.textDMin = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.textTNMax = new System.Windows.Forms.TextBox();
			this.textTNMin = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.textTMax = new System.Windows.Forms.TextBox();
			this.textTMin = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonParent = new System.Windows.Forms.Button();
			this.buttonFindCodeBlock = new System.Windows.Forms.Button();
			this.lookupGuidsCheck = new System.Windows.Forms.CheckBox();
			this.timingLabel = new System.Windows.Forms.Label();
			this.splitter1 = new Brareza.Diagnostics.UI.Controls.HandleSplitter();
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.toolBarNew = new System.Windows.Forms.ToolBarButton();
			this.toolBarOpen = new System.Windows.Forms.ToolBarButton();
			this.toolBarSave = new System.Windows.Forms.ToolBarButton();
			this.toolBarDivider2 = new System.Windows.Forms.ToolBarButton();
			this.toolBarStart = new System.Windows.Forms.ToolBarButton();
			this.startMenu = new System.Windows.Forms.ContextMenu();
			this.startBothContextItem = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.startSqlContextItem = new System.Windows.Forms.MenuItem();
			this.startCodeContextItem = new System.Windows.Forms.MenuItem();
			this.startGCContextItem = new System.Windows.Forms.MenuItem();
			this.startPerfContextItem = new System.Windows.Forms.MenuItem();
			this.toolBarStop = new System.Windows.Forms.ToolBarButton();
			this.toolBarDivider4 = new System.Windows.Forms.ToolBarButton();
			this.toolBarClear = new System.Windows.Forms.ToolBarButton();
			this.toolBarDivider1 = new System.Windows.Forms.ToolBarButton();
			this.toolBarFilters = new System.Windows.Forms.ToolBarButton();
			this.toolBarCategoryFilters = new System.Windows.Forms.ToolBarButton();
			this.toolBarSmartFilters = new System.Windows.Forms.ToolBarButton();
			this.toolBarDivider3 = new System.Windows.Forms.ToolBarButton();
			this.toolBarBrowseReports = new System.Windows.Forms.ToolBarButton();
			this.toolBarItemBrowser = new System.Windows.Forms.ToolBarButton();
			this.toolBarActiveQueries = new System.Windows.Forms.ToolBarButton();
			this.toolBarCharting = new System.Windows.Forms.ToolBarButton();
			this.toolBarEmail = new System.Windows.Forms.ToolBarButton();
			this.panel4 = new System.Windows.Forms.Panel();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.regexCheck = new System.Windows.Forms.CheckBox();
			this.caseCheck = new System.Windows.Forms.CheckBox();
			this.findPrevious = new System.Windows.Forms.Button();
			this.findNext = new System.Windows.Forms.Button();
			this.findLabel = new System.Windows.Forms.Label();
			this.findText = new System.Windows.Forms.TextBox();
			this.gridTabs = new System.Windows.Forms.TabControl();
			this.tabSql = new System.Windows.Forms.TabPage();
			this.tabCode = new System.Windows.Forms.TabPage();
			this.gridCode = new Brareza.Diagnostics.UI.Controls.WindowGrid();
			this.tabGC = new System.Windows.Forms.TabPage();
			this.gridGC = new Brareza.Diagnostics.UI.Controls.WindowGrid();
			this.openReportPack = new System.Windows.Forms.OpenFileDialog();
			this.stackTraceMenu = new System.Windows.Forms.ContextMenu();
			this.reflectorItem = new System.Windows.Forms.MenuItem();
			this.panel5 = new System.Windows.Forms.Panel();
			this.infoPanel = new System.Windows.Forms.Panel();
			this.traceText = new Brareza.Diagnostics.UI.Controls.RichTextBoxEx();
			this.panel1 = new System.Windows.Forms.Panel();
			this.threadLabel = new System.Windows.Forms.Label();
			this.panel7 = new System.Windows.Forms.Panel();
			this.graphPanel = new System.Windows.Forms.Panel();
			this.performanceGraph = new Brareza.Diagnostics.UI.Controls.PerformanceGraph();
			this.openReportResults = new System.Windows.Forms.OpenFileDialog();
			((System.ComponentModel.ISupportInitialize)(this.statusPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.countPanel)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.advancedFilterPanel)).BeginInit();
			this.panel2.SuspendLayout();
			this.gcTraceContext.SuspendLayout();
			this.panel3.SuspendLayout();
			this.codeTreePanel.SuspendLayout();
			this.panel4.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.gridTabs.SuspendLayout();
			this.tabSql.SuspendLayout();
			this.tabCode.SuspendLayout();
			this.tabGC.SuspendLayout();
			this.panel5.SuspendLayout();
			this.infoPanel.SuspendLayout();
			this.panel1.SuspendLayout();
			this.graphPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// gridSql
			// 
			this.gridSql.AlternatingBackgroundColor = System.Drawing.Color.Empty;
			this.gridSql.AutoSizeMinHeight = 10;
			this.gridSql.AutoSizeMinWidth = 10;
			this.gridSql.AutoStretchColumnsToFitWidth = false;
			this.gridSql.AutoStretchRowsToFitHeight = false;
			this.gridSql.BackColor = System.Drawing.SystemColors.Window;
			this.gridSql.BookmarkBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(75)))), ((int)(((byte)(178)))), ((int)(((byte)(34)))), ((int)(((byte)(34)))));
			this.gridSql.BookmarkForeColor = System.Drawing.Color.Empty;
			this.gridSql.BookmarkManager = bookmarkManager1;
			this.gridSql.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.gridSql.ContextMenuStyle = Brareza.Diagnostics.SourceGrid.ContextMenuStyle.None;
			this.gridSql.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridSql.FlickerPrevention = false;
			this.gridSql.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.gridSql.ForeColor = System.Drawing.SystemColors.ControlText;
			this.gridSql.GridToolTipActive = true;
			this.gridSql.HighlightBackColor = System.Drawing.Color.Empty;
			this.gridSql.HighlightForeColor = System.Drawing.SystemColors.Control;
			this.gridSql.LoadingText = "";
			this.gridSql.Location = new System.Drawing.Point(0, 0);
			this.gridSql.Name = "gridSql";
			this.gridSql.ResyncDelay = 100;
			this.gridSql.Size = new System.Drawing.Size(530, 186);
			this.gridSql.SpecialKeys = ((Brareza.Diagnostics.SourceGrid.GridSpecialKeys)(((((((Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Arrows | Brareza.Diagnostics.SourceGrid.GridSpecialKeys.PageDownUp)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Enter)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Escape)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Tab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.ShiftTab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Ctrl_C)));
			this.gridSql.TabIndex = 0;
			this.gridSql.GetRowHighlight += new Brareza.Diagnostics.UI.Controls.GetRowHighlightEventHandler(this.gridSql_GetRowHighlight);
			this.gridSql.CreateContextMenu += new Brareza.Diagnostics.UI.Controls.CreateContextMenuEventHandler(this.gridSql_CreateContextMenu);
			this.gridSql.GettingCell += new Brareza.Diagnostics.SourceGrid.PositionEventHandler(this.gridSql_GettingCell);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.fileMenu,
            this.profilingMenu,
            this.optionsMenu,
            this.reportsMenu,
            this.helpMenu});
			// 
			// fileMenu
			// 
			this.fileMenu.Index = 0;
			this.fileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.newProjectItem,
            this.openProjectItem,
            this.saveProjectItem,
            this.saveProjectAsItem,
            this.menuItem8,
            this.importBufferItem,
            this.exportBufferItem,
            this.menuItem6,
            this.exitItem});
			this.fileMenu.Text = "&File";
			// 
			// newProjectItem
			// 
			this.newProjectItem.Index = 0;
			this.newProjectItem.Text = "&New Project...";
			this.newProjectItem.Click += new System.EventHandler(this.newProjectItem_Click);
			// 
			// openProjectItem
			// 
			this.openProjectItem.Index = 1;
			this.openProjectItem.Text = "&Open Project...";
			this.openProjectItem.Click += new System.EventHandler(this.openProjectItem_Click);
			// 
			// saveProjectItem
			// 
			this.saveProjectItem.Index = 2;
			this.saveProjectItem.Text = "&Save Project";
			this.saveProjectItem.Click += new System.EventHandler(this.saveProjectItem_Click);
			// 
			// saveProjectAsItem
			// 
			this.saveProjectAsItem.Index = 3;
			this.saveProjectAsItem.Text = "&Save Project As...";
			this.saveProjectAsItem.Click += new System.EventHandler(this.saveProjectAsItem_Click);
			// 
			// menuItem8
			// 
			this.menuItem8.Index = 4;
			this.menuItem8.Text = "-";
			// 
			// importBufferItem
			// 
			this.importBufferItem.Index = 5;
			this.importBufferItem.Text = "&Import...";
			this.importBufferItem.Click += new System.EventHandler(this.importBufferItem_Click);
			// 
			// exportBufferItem
			// 
			this.exportBufferItem.Index = 6;
			this.exportBufferItem.Text = "E&xport...";
			this.exportBufferItem.Click += new System.EventHandler(this.exportBufferItem_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 7;
			this.menuItem6.Text = "-";
			// 
			// exitItem
			// 
			this.exitItem.Index = 8;
			this.exitItem.Text = "E&xit";
			this.exitItem.Click += new System.EventHandler(this.exitItem_Click);
			// 
			// profilingMenu
			// 
			this.profilingMenu.Index = 1;
			this.profilingMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.beginItem,
            this.endItem,
            this.menuItem11,
            this.clearTraceItem});
			this.profilingMenu.Text = "&Profiling";
			// 
			// beginItem
			// 
			this.beginItem.Index = 0;
			this.beginItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.startBothItem,
            this.menuItem10,
            this.startSqlItem,
            this.startCodeItem,
            this.startPerfItem});
			this.beginItem.Text = "&Start Profiling";
			// 
			// startBothItem
			// 
			this.startBothItem.Index = 0;
			this.startBothItem.Text = "Start &Profiling";
			this.startBothItem.Click += new System.EventHandler(this.startBothItem_Click);
			// 
			// menuItem10
			// 
			this.menuItem10.Index = 1;
			this.menuItem10.Text = "-";
			// 
			// startSqlItem
			// 
			this.startSqlItem.Index = 2;
			this.startSqlItem.Text = "Start SQL Profiling";
			this.startSqlItem.Click += new System.EventHandler(this.startSqlItem_Click);
			// 
			// startCodeItem
			// 
			this.startCodeItem.Index = 3;
			this.startCodeItem.Text = "Start Code Profiling";
			this.startCodeItem.Click += new System.EventHandler(this.startCodeItem_Click);
			// 
			// startPerfItem
			// 
			this.startPerfItem.Index = 4;
			this.startPerfItem.Text = "Start Performance Counters";
			this.startPerfItem.Click += new System.EventHandler(this.startPerfItem_Click);
			// 
			// endItem
			// 
			this.endItem.Index = 1;
			this.endItem.Text = "S&top Profiling";
			this.endItem.Click += new System.EventHandler(this.endItem_Click);
			// 
			// menuItem11
			// 
			this.menuItem11.Index = 2;
			this.menuItem11.Text = "-";
			// 
			// clearTraceItem
			// 
			this.clearTraceItem.Index = 3;
			this.clearTraceItem.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.clearBothItem,
            this.menuItem12,
            this.clearSqlItem,
            this.clearCodeItem,
            this.clearGCItem});
			this.clearTraceItem.Text = "&Clear Trace";
			// 
			// clearBothItem
			// 
			this.clearBothItem.Index = 0;
			this.clearBothItem.Text = "Clear &Trace";
			this.clearBothItem.Click += new System.EventHandler(this.clearBothItem_Click);
			// 
			// menuItem12
			// 
			this.menuItem12.Index = 1;
			this.menuItem12.Text = "-";
			// 
			// clearSqlItem
			// 
			this.clearSqlItem.Index = 2;
			this.clearSqlItem.Text = "Clear SQL Trace";
			this.clearSqlItem.Click += new System.EventHandler(this.clearSqlItem_Click);
			// 
			// clearCodeItem
			// 
			this.clearCodeItem.Index = 3;
			this.clearCodeItem.Text = "Clear Code Trace";
			this.clearCodeItem.Click += new System.EventHandler(this.clearCodeItem_Click);
			// 
			// clearGCItem
			// 
			this.clearGCItem.Index = 4;
			this.clearGCItem.Text = "Clear GC Trace";
			this.clearGCItem.Click += new System.EventHandler(this.clearGCItem_Click);
			// 
			// optionsMenu
			// 
			this.optionsMenu.Index = 2;
			this.optionsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.wizardItem,
            this.menuItem2,
            this.basicFilterItem,
            this.filterItem,
            this.categoryFiltersItem,
            this.gridFiltersItem,
            this.menuItem14,
            this.countersItem,
            this.menuItem7,
            this.consoleItem,
            this.realTimeItem});
			this.optionsMenu.Text = "&Options";
			this.optionsMenu.Click += new System.EventHandler(this.filterItem_Click);
			// 
			// wizardItem
			// 
			this.wizardItem.Index = 0;
			this.wizardItem.Text = "Configuration &Wizard...";
			this.wizardItem.Click += new System.EventHandler(this.wizardItem_Click);
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "-";
			// 
			// basicFilterItem
			// 
			this.basicFilterItem.Index = 2;
			this.basicFilterItem.Text = "SQL &Filters...";
			this.basicFilterItem.Click += new System.EventHandler(this.basicFilterItem_Click);
			// 
			// filterItem
			// 
			this.filterItem.Index = 3;
			this.filterItem.Text = "&Advanced SQL Filters...";
			this.filterItem.Visible = false;
			this.filterItem.Click += new System.EventHandler(this.filterItem_Click);
			// 
			// categoryFiltersItem
			// 
			this.categoryFiltersItem.Index = 4;
			this.categoryFiltersItem.Text = "&Code Filters...";
			this.categoryFiltersItem.Click += new System.EventHandler(this.categoryFiltersItem_Click);
			// 
			// gridFiltersItem
			// 
			this.gridFiltersItem.Index = 5;
			this.gridFiltersItem.Text = "Smart &Grid Filters...";
			this.gridFiltersItem.Click += new System.EventHandler(this.gridFiltersItem_Click);
			// 
			// menuItem14
			// 
			this.menuItem14.Index = 6;
			this.menuItem14.Text = "-";
			// 
			// countersItem
			// 
			this.countersItem.Index = 7;
			this.countersItem.Text = "&Performance Counters...";
			this.countersItem.Click += new System.EventHandler(this.countersItem_Click);
			// 
			// menuItem7
			// 
			this.menuItem7.Index = 8;
			this.menuItem7.Text = "-";
			// 
			// consoleItem
			// 
			this.consoleItem.Index = 9;
			this.consoleItem.Text = "Show &Debug Console";
			this.consoleItem.Click += new System.EventHandler(this.consoleItem_Click);
			// 
			// realTimeItem
			// 
			this.realTimeItem.Checked = true;
			this.realTimeItem.Index = 10;
			this.realTimeItem.Text = "Show Performance Graph";
			this.realTimeItem.Click += new System.EventHandler(this.realTimeItem_Click);
			// 
			// reportsMenu
			// 
			this.reportsMenu.Index = 3;
			this.reportsMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.noReportsItem,
            this.menuItem1,
            this.browseReportsItem,
            this.openResultsItem,
            this.menuItem3,
            this.customQueryItem,
            this.itemBrowserItem,
            this.activeQueriesItem,
            this.chartItem});
			this.reportsMenu.Text = "&Reports";
			// 
			// noReportsItem
			// 
			this.noReportsItem.Enabled = false;
			this.noReportsItem.Index = 0;
			this.noReportsItem.Text = "No reports available.";
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 1;
			this.menuItem1.Text = "-";
			// 
			// browseReportsItem
			// 
			this.browseReportsItem.Index = 2;
			this.browseReportsItem.Text = "&Browse Reports...";
			this.browseReportsItem.Click += new System.EventHandler(this.browseReportsItem_Click);
			// 
			// openResultsItem
			// 
			this.openResultsItem.Index = 3;
			this.openResultsItem.Text = "Results &Viewer...";
			this.openResultsItem.Click += new System.EventHandler(this.openResultsItem_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 4;
			this.menuItem3.Text = "-";
			// 
			// customQueryItem
			// 
			this.customQueryItem.Index = 5;
			this.customQueryItem.Text = "&Custom Query...";
			this.customQueryItem.Click += new System.EventHandler(this.customQueryItem_Click);
			// 
			// itemBrowserItem
			// 
			this.itemBrowserItem.Index = 6;
			this.itemBrowserItem.Text = "&Item Browser...";
			this.itemBrowserItem.Click += new System.EventHandler(this.itemBrowserItem_Click);
			// 
			// activeQueriesItem
			// 
			this.activeQueriesItem.Index = 7;
			this.activeQueriesItem.Text = "&Active SQL Queries...";
			this.activeQueriesItem.Click += new System.EventHandler(this.activeQueriesItem_Click);
			// 
			// chartItem
			// 
			this.chartItem.Index = 8;
			this.chartItem.Text = "&Performance Chart...";
			this.chartItem.Click += new System.EventHandler(this.chartItem_Click);
			// 
			// helpMenu
			// 
			this.helpMenu.Index = 4;
			this.helpMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.aboutItem,
            this.menuItem5,
            this.checkForUpdatesNowItem,
            this.checkForUpdatesItem});
			this.helpMenu.Text = "&Help";
			// 
			// aboutItem
			// 
			this.aboutItem.Index = 0;
			this.aboutItem.Text = "&About...";
			this.aboutItem.Click += new System.EventHandler(this.aboutItem_Click);
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 1;
			this.menuItem5.Text = "-";
			// 
			// checkForUpdatesNowItem
			// 
			this.checkForUpdatesNowItem.Index = 2;
			this.checkForUpdatesNowItem.Text = "Check for Updates Now...";
			this.checkForUpdatesNowItem.Click += new System.EventHandler(this.checkForUpdatesNowItem_Click);
			// 
			// checkForUpdatesItem
			// 
			this.checkForUpdatesItem.Checked = true;
			this.checkForUpdatesItem.Index = 3;
			this.checkForUpdatesItem.Text = "Check for Updates at Startup";
			this.checkForUpdatesItem.Click += new System.EventHandler(this.checkForUpdatesItem_Click);
			// 
			// statusBar
			// 
			this.statusBar.Location = new System.Drawing.Point(0, 411);
			this.statusBar.Name = "statusBar";
			this.statusBar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
            this.statusPanel,
            this.countPanel,
            this.advancedFilterPanel});
			this.statusBar.ShowPanels = true;
			this.statusBar.Size = new System.Drawing.Size(752, 22);
			this.statusBar.TabIndex = 6;
			this.statusBar.PanelClick += new System.Windows.Forms.StatusBarPanelClickEventHandler(this.statusBar_PanelClick);
			this.statusBar.DrawItem += new System.Windows.Forms.StatusBarDrawItemEventHandler(this.statusBar_DrawItem);
			// 
			// statusPanel
			// 
			this.statusPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.statusPanel.Name = "statusPanel";
			this.statusPanel.Text = "Ready.";
			this.statusPanel.Width = 686;
			// 
			// countPanel
			// 
			this.countPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
			this.countPanel.Name = "countPanel";
			this.countPanel.Text = "0/0";
			this.countPanel.Width = 30;
			// 
			// advancedFilterPanel
			// 
			this.advancedFilterPanel.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			this.advancedFilterPanel.MinWidth = 20;
			this.advancedFilterPanel.Name = "advancedFilterPanel";
			this.advancedFilterPanel.Style = System.Windows.Forms.StatusBarPanelStyle.OwnerDraw;
			this.advancedFilterPanel.ToolTipText = "Smart grid filters are active.";
			this.advancedFilterPanel.Width = 20;
			// 
			// openProjectDialog
			// 
			this.openProjectDialog.DefaultExt = "apr";
			this.openProjectDialog.Filter = "Brareza Profiler Projects (*.apr)|*.apr|All Files (*.*)|*.*";
			this.openProjectDialog.Title = "Open Project...";
			// 
			// saveProjectDialog
			// 
			this.saveProjectDialog.DefaultExt = "apr";
			this.saveProjectDialog.Filter = "Brareza Profiler Projects (*.apr)|*.apr|All Files (*.*)|*.*";
			this.saveProjectDialog.Title = "Save Project As...";
			// 
			// refreshTimer
			// 
			this.refreshTimer.Interval = 500;
			this.refreshTimer.Tick += new System.EventHandler(this.refreshTimer_Tick);
			// 
			// splitter
			// 
			this.splitter.BackColor = System.Drawing.SystemColors.Control;
			this.splitter.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.splitter.Location = new System.Drawing.Point(0, 242);
			this.splitter.MinExtra = 100;
			this.splitter.MinSize = 100;
			this.splitter.Mode = default(Brareza.Diagnostics.UI.Controls.HandleSplitterMode);
			this.splitter.Name = "splitter";
			this.splitter.Size = new System.Drawing.Size(752, 9);
			this.splitter.TabIndex = 7;
			this.splitter.TabStop = false;
			// 
			// panel2
			// 
			this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel2.Controls.Add(this.reflectionTree);
			this.panel2.Controls.Add(this.codeBlockTree);
			this.panel2.Controls.Add(this.sqlText);
			this.panel2.Controls.Add(this.panel3);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 251);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(752, 120);
			this.panel2.TabIndex = 9;
			// 
			// reflectionTree
			// 
			this.reflectionTree.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.reflectionTree.ContextMenuStrip = this.gcTraceContext;
			this.reflectionTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.reflectionTree.ImageIndex = 31;
			this.reflectionTree.ImageList = this.imageList;
			this.reflectionTree.Location = new System.Drawing.Point(0, 32);
			this.reflectionTree.Name = "reflectionTree";
			this.reflectionTree.SelectedImageIndex = 31;
			this.reflectionTree.ShowNodeToolTips = true;
			this.reflectionTree.Size = new System.Drawing.Size(748, 84);
			this.reflectionTree.TabIndex = 4;
			this.reflectionTree.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.reflectionTree_AfterExpand);
			// 
			// gcTraceContext
			// 
			this.gcTraceContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.copyToClipboardToolStripMenuItem});
			this.gcTraceContext.Name = "gcTraceContext";
			this.gcTraceContext.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
			this.gcTraceContext.Size = new System.Drawing.Size(182, 26);
			// 
			// copyToClipboardToolStripMenuItem
			// 
			this.copyToClipboardToolStripMenuItem.Name = "copyToClipboardToolStripMenuItem";
			this.copyToClipboardToolStripMenuItem.Size = new System.Drawing.Size(181, 22);
			this.copyToClipboardToolStripMenuItem.Text = "&Copy to clipboard...";
			this.copyToClipboardToolStripMenuItem.Click += new System.EventHandler(this.copyToClipboardToolStripMenuItem_Click);
			// 
			// imageList
			// 
			this.imageList.Images.AddRange(PlaceholderArt.CreateImages(42, this.imageList.ImageSize));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "");
			this.imageList.Images.SetKeyName(1, "");
			this.imageList.Images.SetKeyName(2, "");
			this.imageList.Images.SetKeyName(3, "");
			this.imageList.Images.SetKeyName(4, "");
			this.imageList.Images.SetKeyName(5, "");
			this.imageList.Images.SetKeyName(6, "");
			this.imageList.Images.SetKeyName(7, "");
			this.imageList.Images.SetKeyName(8, "");
			this.imageList.Images.SetKeyName(9, "");
			this.imageList.Images.SetKeyName(10, "");
			this.imageList.Images.SetKeyName(11, "");
			this.imageList.Images.SetKeyName(12, "");
			this.imageList.Images.SetKeyName(13, "");
			this.imageList.Images.SetKeyName(14, "");
			this.imageList.Images.SetKeyName(15, "");
			this.imageList.Images.SetKeyName(16, "");
			this.imageList.Images.SetKeyName(17, "");
			this.imageList.Images.SetKeyName(18, "");
			this.imageList.Images.SetKeyName(19, "");
			this.imageList.Images.SetKeyName(20, "");
			this.imageList.Images.SetKeyName(21, "");
			this.imageList.Images.SetKeyName(22, "");
			this.imageList.Images.SetKeyName(23, "");
			this.imageList.Images.SetKeyName(24, "");
			this.imageList.Images.SetKeyName(25, "");
			this.imageList.Images.SetKeyName(26, "");
			this.imageList.Images.SetKeyName(27, "");
			this.imageList.Images.SetKeyName(28, "");
			this.imageList.Images.SetKeyName(29, "");
			this.imageList.Images.SetKeyName(30, "");
			this.imageList.Images.SetKeyName(31, "");
			this.imageList.Images.SetKeyName(32, "");
			this.imageList.Images.SetKeyName(33, "");
			this.imageList.Images.SetKeyName(34, "");
			this.imageList.Images.SetKeyName(35, "");
			this.imageList.Images.SetKeyName(36, "");
			this.imageList.Images.SetKeyName(37, "");
			this.imageList.Images.SetKeyName(38, "");
			this.imageList.Images.SetKeyName(39, "");
			this.imageList.Images.SetKeyName(40, "");
			this.imageList.Images.SetKeyName(41, "");
			// 
			// codeBlockTree
			// 
			this.codeBlockTree.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.codeBlockTree.ContextMenu = this.codeTraceContext;
			this.codeBlockTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.codeBlockTree.FullRowSelect = true;
			this.codeBlockTree.ImageIndex = 30;
			this.codeBlockTree.ImageList = this.imageList;
			this.codeBlockTree.Location = new System.Drawing.Point(0, 32);
			this.codeBlockTree.Name = "codeBlockTree";
			this.codeBlockTree.SelectedImageIndex = 30;
			this.codeBlockTree.Size = new System.Drawing.Size(748, 84);
			this.codeBlockTree.TabIndex = 3;
			this.codeBlockTree.Visible = false;
			this.codeBlockTree.DoubleClick += new System.EventHandler(this.codeBlockTree_DoubleClick);
			this.codeBlockTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.codeBlockTree_AfterSelect);
			this.codeBlockTree.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.codeBlockTree_AfterExpand);
			this.codeBlockTree.Click += new System.EventHandler(this.codeBlockTree_Click);
			// 
			// codeTraceContext
			// 
			this.codeTraceContext.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.codeTraceZoomToItem,
            this.codeTraceItemBrowserItem,
            this.codeTraceWebBrowserItem,
            this.codeTraceClipboardItem});
			// 
			// codeTraceZoomToItem
			// 
			this.codeTraceZoomToItem.Index = 0;
			this.codeTraceZoomToItem.Text = "Move to...";
			this.codeTraceZoomToItem.Click += new System.EventHandler(this.codeTraceZoomToItem_Click);
			// 
			// codeTraceItemBrowserItem
			// 
			this.codeTraceItemBrowserItem.Index = 1;
			this.codeTraceItemBrowserItem.Text = "Open in Item Browser...";
			this.codeTraceItemBrowserItem.Click += new System.EventHandler(this.codeTraceItemBrowserItem_Click);
			// 
			// codeTraceWebBrowserItem
			// 
			this.codeTraceWebBrowserItem.Index = 2;
			this.codeTraceWebBrowserItem.Text = "Open in Web Browser...";
			this.codeTraceWebBrowserItem.Click += new System.EventHandler(this.codeTraceWebBrowserItem_Click);
			// 
			// codeTraceClipboardItem
			// 
			this.codeTraceClipboardItem.Index = 3;
			this.codeTraceClipboardItem.Text = "Copy to Clipboard...";
			this.codeTraceClipboardItem.Click += new System.EventHandler(this.codeTraceClipboardItem_Click);
			// 
			// sqlText
			// 
			this.sqlText.BackColor = System.Drawing.SystemColors.Window;
			this.sqlText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.sqlText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.sqlText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.sqlText.Location = new System.Drawing.Point(0, 32);
			this.sqlText.Name = "sqlText";
			this.sqlText.ReadOnly = true;
			this.sqlText.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.Vertical;
			this.sqlText.Size = new System.Drawing.Size(748, 84);
			this.sqlText.TabIndex = 0;
			this.sqlText.Text = "";
			this.sqlText.LinkClicked += new System.Windows.Forms.LinkClickedEventHandler(this.sqlText_LinkClicked);
			this.sqlText.CreateContextMenu += new Brareza.Diagnostics.UI.Controls.CreateContextMenuEventHandler(this.sqlText_CreateContextMenu);
			// 
			// panel3
			// 
			this.panel3.BackColor = System.Drawing.SystemColors.Control;
			this.panel3.Controls.Add(this.codeTreePanel);
			this.panel3.Controls.Add(this.buttonFindCodeBlock);
			this.panel3.Controls.Add(this.lookupGuidsCheck);
			this.panel3.Controls.Add(this.timingLabel);
			this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel3.ForeColor = System.Drawing.SystemColors.ControlText;
			this.panel3.Location = new System.Drawing.Point(0, 0);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(748, 32);
			this.panel3.TabIndex = 2;
			// 
			// codeTreePanel
			// 
			this.codeTreePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.codeTreePanel.Controls.Add(this.textDMax);
			this.codeTreePanel.Controls.Add(this.textDMin);
			this.codeTreePanel.Controls.Add(this.label3);
			this.codeTreePanel.Controls.Add(this.textTNMax);
			this.codeTreePanel.Controls.Add(this.textTNMin);
			this.codeTreePanel.Controls.Add(this.label2);
			this.codeTreePanel.Controls.Add(this.textTMax);
			this.codeTreePanel.Controls.Add(this.textTMin);
			this.codeTreePanel.Controls.Add(this.label1);
			this.codeTreePanel.Controls.Add(this.buttonParent);
			this.codeTreePanel.Location = new System.Drawing.Point(296, 0);
			this.codeTreePanel.Name = "codeTreePanel";
			this.codeTreePanel.Size = new System.Drawing.Size(456, 32);
			this.codeTreePanel.TabIndex = 4;
			this.codeTreePanel.Visible = false;
			// 
			// textDMax
			// 
			this.textDMax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textDMax.Location = new System.Drawing.Point(312, 4);
			this.textDMax.Name = "textDMax";
			this.textDMax.Size = new System.Drawing.Size(32, 21);
			this.textDMax.TabIndex = 12;
			this.textDMax.Visible = false;
			// 
			// textDMin
			// 
			this.textDMin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textDMin.Location = new System.Drawing.Point(272, 4);
			this.textDMin.Name = "textDMin";
			this.textDMin.Size = new System.Drawing.Size(32, 21);
			this.textDMin.TabIndex = 11;
			this.textDMin.Visible = false;
			// 
			// label3
			// 
			this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label3.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label3.Location = new System.Drawing.Point(240, 8);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(24, 16);
			this.label3.TabIndex = 10;
			this.label3.Text = "D:";
			this.label3.Visible = false;
			// 
			// textTNMax
			// 
			this.textTNMax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textTNMax.Location = new System.Drawing.Point(200, 4);
			this.textTNMax.Name = "textTNMax";
			this.textTNMax.Size = new System.Drawing.Size(32, 21);
			this.textTNMax.TabIndex = 9;
			this.textTNMax.Visible = false;
			// 
			// textTNMin
			// 
			this.textTNMin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textTNMin.Location = new System.Drawing.Point(160, 4);
			this.textTNMin.Name = "textTNMin";
			this.textTNMin.Size = new System.Drawing.Size(32, 21);
			this.textTNMin.TabIndex = 8;
			this.textTNMin.Visible = false;
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label2.Location = new System.Drawing.Point(128, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(32, 16);
			this.label2.TabIndex = 7;
			this.label2.Text = "Tn:";
			this.label2.Visible = false;
			// 
			// textTMax
			// 
			this.textTMax.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textTMax.Location = new System.Drawing.Point(88, 4);
			this.textTMax.Name = "textTMax";
			this.textTMax.Size = new System.Drawing.Size(32, 21);
			this.textTMax.TabIndex = 6;
			this.textTMax.Visible = false;
			// 
			// textTMin
			// 
			this.textTMin.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.textTMin.Location = new System.Drawing.Point(48, 4);
			this.textTMin.Name = "textTMin";
			this.textTMin.Size = new System.Drawing.Size(32, 21);
			this.textTMin.TabIndex = 5;
			this.textTMin.Visible = false;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.label1.Location = new System.Drawing.Point(16, 8);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(24, 16);
			this.label1.TabIndex = 4;
			this.label1.Text = "T:";
			this.label1.Visible = false;
			// 
			// buttonParent
			// 
			this.buttonParent.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonParent.Enabled = false;
			this.buttonParent.Location = new System.Drawing.Point(352, 4);
			this.buttonParent.Name = "buttonParent";
			this.buttonParent.Size = new System.Drawing.Size(96, 23);
			this.buttonParent.TabIndex = 3;
			this.buttonParent.Text = "Move to Parent";
			this.buttonParent.Visible = false;
			this.buttonParent.Click += new System.EventHandler(this.buttonParent_Click);
			// 
			// buttonFindCodeBlock
			// 
			this.buttonFindCodeBlock.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonFindCodeBlock.Enabled = false;
			this.buttonFindCodeBlock.Location = new System.Drawing.Point(648, 4);
			this.buttonFindCodeBlock.Name = "buttonFindCodeBlock";
			this.buttonFindCodeBlock.Size = new System.Drawing.Size(96, 23);
			this.buttonFindCodeBlock.TabIndex = 5;
			this.buttonFindCodeBlock.Text = "Move to Code";
			this.buttonFindCodeBlock.Click += new System.EventHandler(this.buttonFindCodeBlock_Click);
			// 
			// lookupGuidsCheck
			// 
			this.lookupGuidsCheck.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.lookupGuidsCheck.Checked = true;
			this.lookupGuidsCheck.CheckState = System.Windows.Forms.CheckState.Checked;
			this.lookupGuidsCheck.Location = new System.Drawing.Point(544, 8);
			this.lookupGuidsCheck.Name = "lookupGuidsCheck";
			this.lookupGuidsCheck.Size = new System.Drawing.Size(96, 16);
			this.lookupGuidsCheck.TabIndex = 2;
			this.lookupGuidsCheck.Text = "Lookup GUIDs";
			this.lookupGuidsCheck.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.lookupGuidsCheck.CheckedChanged += new System.EventHandler(this.lookupGuidsCheck_CheckedChanged);
			// 
			// timingLabel
			// 
			this.timingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.timingLabel.BackColor = System.Drawing.SystemColors.Control;
			this.timingLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.timingLabel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.timingLabel.Location = new System.Drawing.Point(8, 8);
			this.timingLabel.Name = "timingLabel";
			this.timingLabel.Size = new System.Drawing.Size(288, 16);
			this.timingLabel.TabIndex = 1;
			this.timingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// splitter1
			// 
			this.splitter1.Dock = System.Windows.Forms.DockStyle.Right;
			this.splitter1.Location = new System.Drawing.Point(538, 28);
			this.splitter1.MinExtra = 100;
			this.splitter1.MinSize = 100;
			this.splitter1.Mode = default(Brareza.Diagnostics.UI.Controls.HandleSplitterMode);
			this.splitter1.Name = "splitter1";
			this.splitter1.Size = new System.Drawing.Size(9, 214);
			this.splitter1.TabIndex = 10;
			this.splitter1.TabStop = false;
			// 
			// toolBar
			// 
			this.toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.toolBarNew,
            this.toolBarOpen,
            this.toolBarSave,
            this.toolBarDivider2,
            this.toolBarStart,
            this.toolBarStop,
            this.toolBarDivider4,
            this.toolBarClear,
            this.toolBarDivider1,
            this.toolBarFilters,
            this.toolBarCategoryFilters,
            this.toolBarSmartFilters,
            this.toolBarDivider3,
            this.toolBarBrowseReports,
            this.toolBarItemBrowser,
            this.toolBarActiveQueries,
            this.toolBarCharting,
            this.toolBarEmail});
			this.toolBar.ButtonSize = new System.Drawing.Size(24, 24);
			this.toolBar.DropDownArrows = true;
			this.toolBar.ImageList = this.imageList;
			this.toolBar.Location = new System.Drawing.Point(0, 0);
			this.toolBar.Name = "toolBar";
			this.toolBar.ShowToolTips = true;
			this.toolBar.Size = new System.Drawing.Size(752, 28);
			this.toolBar.TabIndex = 11;
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
			// 
			// toolBarNew
			// 
			this.toolBarNew.ImageIndex = 17;
			this.toolBarNew.Name = "toolBarNew";
			// 
			// toolBarOpen
			// 
			this.toolBarOpen.ImageIndex = 18;
			this.toolBarOpen.Name = "toolBarOpen";
			this.toolBarOpen.ToolTipText = "Open Project";
			// 
			// toolBarSave
			// 
			this.toolBarSave.ImageIndex = 19;
			this.toolBarSave.Name = "toolBarSave";
			this.toolBarSave.ToolTipText = "Save Project";
			// 
			// toolBarDivider2
			// 
			this.toolBarDivider2.Name = "toolBarDivider2";
			this.toolBarDivider2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarStart
			// 
			this.toolBarStart.DropDownMenu = this.startMenu;
			this.toolBarStart.ImageIndex = 20;
			this.toolBarStart.Name = "toolBarStart";
			this.toolBarStart.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
			this.toolBarStart.ToolTipText = "Start Profiling";
			// 
			// startMenu
			// 
			this.startMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.startBothContextItem,
            this.menuItem4,
            this.startSqlContextItem,
            this.startCodeContextItem,
            this.startGCContextItem,
            this.startPerfContextItem});
			// 
			// startBothContextItem
			// 
			this.startBothContextItem.Index = 0;
			this.startBothContextItem.Text = "Start &Profiling";
			this.startBothContextItem.Click += new System.EventHandler(this.startBothItem_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.Text = "-";
			// 
			// startSqlContextItem
			// 
			this.startSqlContextItem.Index = 2;
			this.startSqlContextItem.Text = "Start SQL Profiling";
			this.startSqlContextItem.Click += new System.EventHandler(this.startSqlItem_Click);
			// 
			// startCodeContextItem
			// 
			this.startCodeContextItem.Index = 3;
			this.startCodeContextItem.Text = "Start Code Profiling";
			this.startCodeContextItem.Click += new System.EventHandler(this.startCodeItem_Click);
			// 
			// startGCContextItem
			// 
			this.startGCContextItem.Index = 4;
			this.startGCContextItem.Text = "Start GC Profiling";
			this.startGCContextItem.Click += new System.EventHandler(this.startGCContextItem_Click);
			// 
			// startPerfContextItem
			// 
			this.startPerfContextItem.Index = 5;
			this.startPerfContextItem.Text = "Start Performance Counters";
			this.startPerfContextItem.Click += new System.EventHandler(this.startPerfItem_Click);
			// 
			// toolBarStop
			// 
			this.toolBarStop.ImageIndex = 21;
			this.toolBarStop.Name = "toolBarStop";
			this.toolBarStop.ToolTipText = "Stop Profiling";
			// 
			// toolBarDivider4
			// 
			this.toolBarDivider4.Name = "toolBarDivider4";
			this.toolBarDivider4.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarClear
			// 
			this.toolBarClear.ImageIndex = 23;
			this.toolBarClear.Name = "toolBarClear";
			this.toolBarClear.ToolTipText = "Clear Trace File";
			// 
			// toolBarDivider1
			// 
			this.toolBarDivider1.Name = "toolBarDivider1";
			this.toolBarDivider1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarFilters
			// 
			this.toolBarFilters.ImageIndex = 24;
			this.toolBarFilters.Name = "toolBarFilters";
			this.toolBarFilters.ToolTipText = "SQL Filters";
			// 
			// toolBarCategoryFilters
			// 
			this.toolBarCategoryFilters.ImageIndex = 29;
			this.toolBarCategoryFilters.Name = "toolBarCategoryFilters";
			this.toolBarCategoryFilters.ToolTipText = "Code Filters";
			// 
			// toolBarSmartFilters
			// 
			this.toolBarSmartFilters.ImageIndex = 41;
			this.toolBarSmartFilters.Name = "toolBarSmartFilters";
			this.toolBarSmartFilters.Style = System.Windows.Forms.ToolBarButtonStyle.ToggleButton;
			this.toolBarSmartFilters.ToolTipText = "Smart Grid Filters";
			// 
			// toolBarDivider3
			// 
			this.toolBarDivider3.Name = "toolBarDivider3";
			this.toolBarDivider3.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
			// 
			// toolBarBrowseReports
			// 
			this.toolBarBrowseReports.ImageIndex = 37;
			this.toolBarBrowseReports.Name = "toolBarBrowseReports";
			this.toolBarBrowseReports.ToolTipText = "Browse Reports";
			// 
			// toolBarItemBrowser
			// 
			this.toolBarItemBrowser.ImageIndex = 38;
			this.toolBarItemBrowser.Name = "toolBarItemBrowser";
			this.toolBarItemBrowser.ToolTipText = "Display the Item Browser";
			// 
			// toolBarActiveQueries
			// 
			this.toolBarActiveQueries.ImageIndex = 39;
			this.toolBarActiveQueries.Name = "toolBarActiveQueries";
			this.toolBarActiveQueries.ToolTipText = "Active Queries";
			// 
			// toolBarCharting
			// 
			this.toolBarCharting.ImageIndex = 40;
			this.toolBarCharting.Name = "toolBarCharting";
			this.toolBarCharting.ToolTipText = "Performance Chart";
			// 
			// toolBarEmail
			// 
			this.toolBarEmail.ImageIndex = 11;
			this.toolBarEmail.Name = "toolBarEmail";
			this.toolBarEmail.ToolTipText = "E-mail Data";
			this.toolBarEmail.Visible = false;
			// 
			// panel4
			// 
			this.panel4.Controls.Add(this.pictureBox1);
			this.panel4.Controls.Add(this.regexCheck);
			this.panel4.Controls.Add(this.caseCheck);
			this.panel4.Controls.Add(this.findPrevious);
			this.panel4.Controls.Add(this.findNext);
			this.panel4.Controls.Add(this.findLabel);
			this.panel4.Controls.Add(this.findText);
			this.panel4.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel4.Location = new System.Drawing.Point(0, 371);
			this.panel4.Name = "panel4";
			this.panel4.Size = new System.Drawing.Size(752, 40);
			this.panel4.TabIndex = 12;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = PlaceholderArt.CreateImage(16, 16);
			this.pictureBox1.Location = new System.Drawing.Point(8, 12);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(16, 16);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pictureBox1.TabIndex = 5;
			this.pictureBox1.TabStop = false;
			// 
			// regexCheck
			// 
			this.regexCheck.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.regexCheck.Location = new System.Drawing.Point(680, 8);
			this.regexCheck.Name = "regexCheck";
			this.regexCheck.Size = new System.Drawing.Size(64, 24);
			this.regexCheck.TabIndex = 4;
			this.regexCheck.Text = "Regex.";
			this.regexCheck.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.regexCheck.CheckedChanged += new System.EventHandler(this.regexCheck_CheckedChanged);
			// 
			// caseCheck
			// 
			this.caseCheck.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.caseCheck.Location = new System.Drawing.Point(584, 8);
			this.caseCheck.Name = "caseCheck";
			this.caseCheck.Size = new System.Drawing.Size(88, 24);
			this.caseCheck.TabIndex = 3;
			this.caseCheck.Text = "Match case.";
			this.caseCheck.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.caseCheck.CheckedChanged += new System.EventHandler(this.caseCheck_CheckedChanged);
			// 
			// findPrevious
			// 
			this.findPrevious.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.findPrevious.Font = new System.Drawing.Font("Wingdings", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(2)));
			this.findPrevious.ImageIndex = 28;
			this.findPrevious.ImageList = this.imageList;
			this.findPrevious.Location = new System.Drawing.Point(552, 8);
			this.findPrevious.Name = "findPrevious";
			this.findPrevious.Size = new System.Drawing.Size(24, 24);
			this.findPrevious.TabIndex = 2;
			this.findPrevious.Click += new System.EventHandler(this.findPrevious_Click);
			// 
			// findNext
			// 
			this.findNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.findNext.Font = new System.Drawing.Font("Wingdings", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(2)));
			this.findNext.ImageIndex = 27;
			this.findNext.ImageList = this.imageList;
			this.findNext.Location = new System.Drawing.Point(520, 8);
			this.findNext.Name = "findNext";
			this.findNext.Size = new System.Drawing.Size(24, 24);
			this.findNext.TabIndex = 1;
			this.findNext.Click += new System.EventHandler(this.findNext_Click);
			// 
			// findLabel
			// 
			this.findLabel.Location = new System.Drawing.Point(32, 8);
			this.findLabel.Name = "findLabel";
			this.findLabel.Size = new System.Drawing.Size(40, 24);
			this.findLabel.TabIndex = 1;
			this.findLabel.Text = "Find:";
			this.findLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// findText
			// 
			this.findText.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.findText.Location = new System.Drawing.Point(72, 8);
			this.findText.Name = "findText";
			this.findText.Size = new System.Drawing.Size(440, 21);
			this.findText.TabIndex = 0;
			this.findText.TextChanged += new System.EventHandler(this.findText_TextChanged);
			// 
			// gridTabs
			// 
			this.gridTabs.Alignment = System.Windows.Forms.TabAlignment.Bottom;
			this.gridTabs.Controls.Add(this.tabSql);
			this.gridTabs.Controls.Add(this.tabCode);
			this.gridTabs.Controls.Add(this.tabGC);
			this.gridTabs.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridTabs.Location = new System.Drawing.Point(0, 28);
			this.gridTabs.Multiline = true;
			this.gridTabs.Name = "gridTabs";
			this.gridTabs.SelectedIndex = 0;
			this.gridTabs.Size = new System.Drawing.Size(538, 214);
			this.gridTabs.TabIndex = 13;
			this.gridTabs.SelectedIndexChanged += new System.EventHandler(this.gridTabs_SelectedIndexChanged);
			// 
			// tabSql
			// 
			this.tabSql.Controls.Add(this.gridSql);
			this.tabSql.Location = new System.Drawing.Point(4, 4);
			this.tabSql.Name = "tabSql";
			this.tabSql.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
			this.tabSql.Size = new System.Drawing.Size(530, 188);
			this.tabSql.TabIndex = 0;
			this.tabSql.Text = "SQL Trace";
			// 
			// tabCode
			// 
			this.tabCode.Controls.Add(this.gridCode);
			this.tabCode.Location = new System.Drawing.Point(4, 4);
			this.tabCode.Name = "tabCode";
			this.tabCode.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
			this.tabCode.Size = new System.Drawing.Size(530, 188);
			this.tabCode.TabIndex = 1;
			this.tabCode.Text = "Code Trace";
			// 
			// gridCode
			// 
			this.gridCode.AlternatingBackgroundColor = System.Drawing.Color.Empty;
			this.gridCode.AutoSizeMinHeight = 10;
			this.gridCode.AutoSizeMinWidth = 10;
			this.gridCode.AutoStretchColumnsToFitWidth = false;
			this.gridCode.AutoStretchRowsToFitHeight = false;
			this.gridCode.BackColor = System.Drawing.SystemColors.Window;
			this.gridCode.BookmarkBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(75)))), ((int)(((byte)(178)))), ((int)(((byte)(34)))), ((int)(((byte)(34)))));
			this.gridCode.BookmarkForeColor = System.Drawing.Color.Empty;
			this.gridCode.BookmarkManager = bookmarkManager2;
			this.gridCode.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.gridCode.ContextMenuStyle = Brareza.Diagnostics.SourceGrid.ContextMenuStyle.None;
			this.gridCode.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridCode.FlickerPrevention = false;
			this.gridCode.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.gridCode.ForeColor = System.Drawing.SystemColors.ControlText;
			this.gridCode.GridToolTipActive = true;
			this.gridCode.HighlightBackColor = System.Drawing.Color.Empty;
			this.gridCode.HighlightForeColor = System.Drawing.SystemColors.Control;
			this.gridCode.LoadingText = "";
			this.gridCode.Location = new System.Drawing.Point(0, 0);
			this.gridCode.Name = "gridCode";
			this.gridCode.ResyncDelay = 100;
			this.gridCode.Size = new System.Drawing.Size(530, 186);
			this.gridCode.SpecialKeys = ((Brareza.Diagnostics.SourceGrid.GridSpecialKeys)(((((((Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Arrows | Brareza.Diagnostics.SourceGrid.GridSpecialKeys.PageDownUp)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Enter)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Escape)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Tab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.ShiftTab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Ctrl_C)));
			this.gridCode.TabIndex = 1;
			this.gridCode.GetRowHighlight += new Brareza.Diagnostics.UI.Controls.GetRowHighlightEventHandler(this.gridCode_GetRowHighlight);
			this.gridCode.CreateContextMenu += new Brareza.Diagnostics.UI.Controls.CreateContextMenuEventHandler(this.gridCode_CreateContextMenu);
			this.gridCode.GettingCell += new Brareza.Diagnostics.SourceGrid.PositionEventHandler(this.gridCode_GettingCell);
			// 
			// tabGC
			// 
			this.tabGC.Controls.Add(this.gridGC);
			this.tabGC.Location = new System.Drawing.Point(4, 4);
			this.tabGC.Name = "tabGC";
			this.tabGC.Padding = new System.Windows.Forms.Padding(0, 0, 0, 2);
			this.tabGC.Size = new System.Drawing.Size(530, 188);
			this.tabGC.TabIndex = 2;
			this.tabGC.Text = "GC Trace";
			this.tabGC.UseVisualStyleBackColor = true;
			// 
			// gridGC
			// 
			this.gridGC.AlternatingBackgroundColor = System.Drawing.Color.Empty;
			this.gridGC.AutoSizeMinHeight = 10;
			this.gridGC.AutoSizeMinWidth = 10;
			this.gridGC.AutoStretchColumnsToFitWidth = false;
			this.gridGC.AutoStretchRowsToFitHeight = false;
			this.gridGC.BackColor = System.Drawing.SystemColors.Window;
			this.gridGC.BookmarkBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(75)))), ((int)(((byte)(178)))), ((int)(((byte)(34)))), ((int)(((byte)(34)))));
			this.gridGC.BookmarkForeColor = System.Drawing.Color.Empty;
			this.gridGC.BookmarkManager = bookmarkManager3;
			this.gridGC.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.gridGC.ContextMenuStyle = Brareza.Diagnostics.SourceGrid.ContextMenuStyle.None;
			this.gridGC.Dock = System.Windows.Forms.DockStyle.Fill;
			this.gridGC.FlickerPrevention = false;
			this.gridGC.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.gridGC.ForeColor = System.Drawing.SystemColors.ControlText;
			this.gridGC.GridToolTipActive = true;
			this.gridGC.HighlightBackColor = System.Drawing.Color.Empty;
			this.gridGC.HighlightForeColor = System.Drawing.SystemColors.Control;
			this.gridGC.LoadingText = "";
			this.gridGC.Location = new System.Drawing.Point(0, 0);
			this.gridGC.Name = "gridGC";
			this.gridGC.ResyncDelay = 100;
			this.gridGC.Size = new System.Drawing.Size(530, 186);
			this.gridGC.SpecialKeys = ((Brareza.Diagnostics.SourceGrid.GridSpecialKeys)(((((((Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Arrows | Brareza.Diagnostics.SourceGrid.GridSpecialKeys.PageDownUp)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Enter)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Escape)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Tab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.ShiftTab)
						| Brareza.Diagnostics.SourceGrid.GridSpecialKeys.Ctrl_C)));
			this.gridGC.TabIndex = 1;
			this.gridGC.GetRowHighlight += new Brareza.Diagnostics.UI.Controls.GetRowHighlightEventHandler(this.gridGC_GetRowHighlight);
			this.gridGC.CreateContextMenu += new Brareza.Diagnostics.UI.Controls.CreateContextMenuEventHandler(this.gridGC_CreateContextMenu);
			this.gridGC.GettingCell += new Brareza.Diagnostics.SourceGrid.PositionEventHandler(this.gridGC_GettingCell);
			// 
			// openReportPack
			// 
			this.openReportPack.DefaultExt = "prp";
			this.openReportPack.Filter = "Brareza Profiler Report Packs (*.prp)|*.prp|Dynamic Link Libraries (*.dll)|*.dll|" +
				"XML Report Definitions (*.xml)|*.xml|All Files (*.*)|*.*";
			this.openReportPack.Title = "Import Reports...";
			// 
			// stackTraceMenu
			// 
			this.stackTraceMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.reflectorItem});
			// 
			// reflectorItem
			// 
			this.reflectorItem.Index = 0;
			this.reflectorItem.Text = "View &Code...";
			this.reflectorItem.Click += new System.EventHandler(this.reflectorItem_Click);
			// 
			// panel5
			// 
			this.panel5.Controls.Add(this.infoPanel);
			this.panel5.Controls.Add(this.panel7);
			this.panel5.Controls.Add(this.graphPanel);
			this.panel5.Dock = System.Windows.Forms.DockStyle.Right;
			this.panel5.Location = new System.Drawing.Point(547, 28);
			this.panel5.Name = "panel5";
			this.panel5.Size = new System.Drawing.Size(205, 214);
			this.panel5.TabIndex = 2;
			// 
			// infoPanel
			// 
			this.infoPanel.BackColor = System.Drawing.SystemColors.Control;
			this.infoPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.infoPanel.Controls.Add(this.traceText);
			this.infoPanel.Controls.Add(this.panel1);
			this.infoPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.infoPanel.Location = new System.Drawing.Point(0, 62);
			this.infoPanel.Name = "infoPanel";
			this.infoPanel.Size = new System.Drawing.Size(205, 152);
			this.infoPanel.TabIndex = 9;
			// 
			// traceText
			// 
			this.traceText.BackColor = System.Drawing.SystemColors.Window;
			this.traceText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.traceText.Dock = System.Windows.Forms.DockStyle.Fill;
			this.traceText.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.traceText.Location = new System.Drawing.Point(0, 32);
			this.traceText.Name = "traceText";
			this.traceText.ReadOnly = true;
			this.traceText.Size = new System.Drawing.Size(201, 116);
			this.traceText.TabIndex = 0;
			this.traceText.Text = "";
			this.traceText.WordWrap = false;
			this.traceText.CreateContextMenu += new Brareza.Diagnostics.UI.Controls.CreateContextMenuEventHandler(this.traceText_CreateContextMenu);
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.Control;
			this.panel1.Controls.Add(this.threadLabel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(201, 32);
			this.panel1.TabIndex = 1;
			// 
			// threadLabel
			// 
			this.threadLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.threadLabel.BackColor = System.Drawing.SystemColors.Control;
			this.threadLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.threadLabel.ForeColor = System.Drawing.SystemColors.ControlText;
			this.threadLabel.Location = new System.Drawing.Point(8, 8);
			this.threadLabel.Name = "threadLabel";
			this.threadLabel.Size = new System.Drawing.Size(181, 16);
			this.threadLabel.TabIndex = 0;
			this.threadLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// panel7
			// 
			this.panel7.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel7.Location = new System.Drawing.Point(0, 60);
			this.panel7.Name = "panel7";
			this.panel7.Size = new System.Drawing.Size(205, 2);
			this.panel7.TabIndex = 10;
			// 
			// graphPanel
			// 
			this.graphPanel.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.graphPanel.Controls.Add(this.performanceGraph);
			this.graphPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.graphPanel.Location = new System.Drawing.Point(0, 0);
			this.graphPanel.Name = "graphPanel";
			this.graphPanel.Size = new System.Drawing.Size(205, 60);
			this.graphPanel.TabIndex = 3;
			// 
			// performanceGraph
			// 
			this.performanceGraph.BackColor = System.Drawing.Color.Black;
			this.performanceGraph.Dock = System.Windows.Forms.DockStyle.Fill;
			this.performanceGraph.GraphColor = System.Drawing.Color.Green;
			this.performanceGraph.Interval = ((long)(2500));
			this.performanceGraph.Location = new System.Drawing.Point(0, 0);
			this.performanceGraph.Name = "performanceGraph";
			this.performanceGraph.Size = new System.Drawing.Size(201, 56);
			this.performanceGraph.Sources = 3;
			this.performanceGraph.TabIndex = 1;
			this.performanceGraph.UnitColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
			this.performanceGraph.GatherChartInfo += new Brareza.Diagnostics.UI.Controls.GatherChartInfoEventHandler(this.performanceGraph_GatherChartInfo);
			// 
			// openReportResults
			// 
			this.openReportResults.DefaultExt = "prp";
			this.openReportResults.Filter = "Brareza Profiler Report Packs (*.prp)|*.prp|Dynamic Link Libraries (*.dll)|*.dll|" +
				"XML Report Definitions (*.xml)|*.xml|All Files (*.*)|*.*";
			this.openReportResults.Title = "Import Reports...";
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(752, 433);
			this.Controls.Add(this.gridTabs);
			this.Controls.Add(this.splitter1);
			this.Controls.Add(this.panel5);
			this.Controls.Add(this.splitter);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel4);
			this.Controls.Add(this.statusBar);
			this.Controls.Add(this.toolBar);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.Icon = PlaceholderArt.CreateIcon();
			this.Menu = this.mainMenu1;
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Brareza Profiler";
			((System.ComponentModel.ISupportInitialize)(this.statusPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.countPanel)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.advancedFilterPanel)).EndInit();
			this.panel2.ResumeLayout(false);
			this.gcTraceContext.ResumeLayout(false);
			this.panel3.ResumeLayout(false);
			this.codeTreePanel.ResumeLayout(false);
			this.codeTreePanel.PerformLayout();
			this.panel4.ResumeLayout(false);
			this.panel4.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.gridTabs.ResumeLayout(false);
			this.tabSql.ResumeLayout(false);
			this.tabCode.ResumeLayout(false);
			this.tabGC.ResumeLayout(false);
			this.panel5.ResumeLayout(false);
			this.infoPanel.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.graphPanel.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
