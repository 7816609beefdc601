/*
 * Builds the viewer window and connects a MemoryDataStoreLog, through a LogDataStoreTransform, to
 * a virtual ListView that asks for each row by index as it is drawn. Events enter from the
 * monitor, from files or folders opened by hand, and from a connected feed whose NewData handler
 * passes the bytes to the monitor. Handlers on other threads only set volatile fields. A
 * half-second UI timer reads those fields to trim the store, resize and repaint the list, refresh
 * the detail pane and build the status bar. The monitor must exist before LoadSettings runs, and
 * closing stops the timer before the feed, monitor and transform are torn down.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Forms;
using Brareza.LogViewer.Framework;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// The viewer: a LogMonitor (and a connected LogFeed) feed a MemoryDataStoreLog, a
	/// LogDataStoreTransform filters and sorts it, and a virtual list shows the transform's rows,
	/// newest first by default. Text filters, priority toggles and column clicks set the transform.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Has one entry per list column, in column order, and is indexed by column number. A value
		/// of -1 marks a column that cannot be sorted. For example, clicking column 5 (PID) reads
		/// -1, so SortByColumn returns. Its length must match the column count, because
		/// UpdateSortHeaders indexes it for every column.
		/// </summary>
		private static readonly LogSortType[] ColumnSortTypes = new LogSortType[] {
			LogSortType.Date, (LogSortType)(-1), LogSortType.Source, (LogSortType)(-1), LogSortType.Process,
			(LogSortType)(-1), LogSortType.Tid, (LogSortType)(-1), LogSortType.Description };
		/// <summary>
		/// The order of this array sets the order of the priority checkboxes, and chkPriorities[c]
		/// always pairs with Priorities[c].
		/// </summary>
		private static readonly PriorityFilter[] Priorities = new PriorityFilter[] {
			PriorityFilter.Errors, PriorityFilter.Warnings, PriorityFilter.Informational, PriorityFilter.Trace, PriorityFilter.Verbose };

		private MemoryDataStoreLog store;
		private LogDataStoreTransform transform;
		private LogMonitor monitor;
		private LogFeed feed;
		/// <summary>
		/// Holds LogFilter objects at the same indices as the lstFilters entries, so a selected
		/// list index removes the matching filter.
		/// </summary>
		private ArrayList filters = new ArrayList();
		/// <summary>
		/// When the store holds more rows than autoClear, the timer removes autoClearSize rows from
		/// its start.
		/// </summary>
		private int autoClear;
		private int autoClearSize;
		/// <summary>
		/// Set by DataInserted on worker threads, and read and cleared by the timer on the UI
		/// thread.
		/// </summary>
		private volatile bool dataChanged;
		/// <summary>
		/// Status strings written from monitor and feed handlers. Each write replaces the whole
		/// reference, which the timer reads.
		/// </summary>
		private volatile string progressText = string.Empty;
		private volatile string feedText = string.Empty;

		private ListView lvEvents;
		private TextBox txtDetails;
		private TextBox txtFilter;
		private ListBox lstFilters;
		private CheckBox[] chkPriorities;
		private StatusBar statusBar;
		private MenuItem mnuDisconnect;
		private MenuItem mnuCheckForUpdates;
		private MenuItem mnuMonitorRecentFiles;
		private MenuItem mnuZoomOut;
		private Timer refreshTimer;

		/// <summary>
		/// Directories on the command line are watched (the first replaces the default watch
		/// list); files are imported once.
		/// </summary>
		public MainForm( string[] args )
		{
			// Runs before the transform exists, so UpdateSortHeaders, called inside it, has to
			// handle a null transform.
			InitializeComponent();

			this.store = new MemoryDataStoreLog();
			this.transform = new LogDataStoreTransform( this.store );
			this.transform.DataInserted += new DataInsertedEventHandler( this.transform_DataInserted );
			this.monitor = new LogMonitor( this.transform );
			this.monitor.Progress += new LogMonitorEventHandler( this.monitor_Progress );
			// Must follow the monitor's creation, because LoadSettings sets monitor.FileLimit.
			LoadSettings();

			// Only the first folder argument clears the default watch list; later folders are
			// appended. With two folder arguments, the list holds just their two full paths.
			bool resetWatchList = false;
			foreach( string arg in args )
			{
				if( Directory.Exists( arg ) )
				{
					if( !resetWatchList )
					{
						this.monitor.WatchList.Clear();
						resetWatchList = true;
					}
					this.monitor.WatchList.Add( Path.GetFullPath( arg ) );
				}
				else if( File.Exists( arg ) )
				{
					OpenFile( arg );
				}
			}

			// Started only after the watch list is final, so the arguments' folders are the ones
			// watched from the start.
			this.monitor.Start();
			this.refreshTimer.Start();
		}

		private void InitializeComponent()
		{
			this.lvEvents = new ListView();
			this.txtDetails = new TextBox();
			this.txtFilter = new TextBox();
			this.lstFilters = new ListBox();
			this.statusBar = new StatusBar();
			this.refreshTimer = new Timer();

			MainMenu menu = new MainMenu();
			MenuItem file = menu.MenuItems.Add( "&File" );
			file.MenuItems.Add( "&Open File...", new EventHandler( this.mnuOpenFile_Click ) );
			file.MenuItems.Add( "Open &Folder...", new EventHandler( this.mnuOpenFolder_Click ) );
			file.MenuItems.Add( "-" );
			file.MenuItems.Add( "Co&nnect to Feed...", new EventHandler( this.mnuConnect_Click ) );
			this.mnuDisconnect = file.MenuItems.Add( "&Disconnect", new EventHandler( this.mnuDisconnect_Click ) );
			this.mnuDisconnect.Enabled = false;
			file.MenuItems.Add( "-" );
			file.MenuItems.Add( "&Clear", new EventHandler( this.mnuClear_Click ) );
			file.MenuItems.Add( "E&xit", new EventHandler( this.mnuExit_Click ) );
			MenuItem options = menu.MenuItems.Add( "&Options" );
			this.mnuCheckForUpdates = options.MenuItems.Add( "Check for &Updates at Startup", new EventHandler( this.mnuOption_Click ) );
			this.mnuMonitorRecentFiles = options.MenuItems.Add( "&Monitor Recent Files", new EventHandler( this.mnuOption_Click ) );
			this.mnuZoomOut = options.MenuItems.Add( "&Zoom Out", new EventHandler( this.mnuOption_Click ) );
			options.MenuItems.Add( "-" );
			options.MenuItems.Add( "&Settings...", new EventHandler( this.mnuSettings_Click ) );
			MenuItem help = menu.MenuItems.Add( "&Help" );
			help.MenuItems.Add( "&Help", new EventHandler( this.mnuHelp_Click ) );
			help.MenuItems.Add( "Check for Updates &Now", new EventHandler( this.mnuUpdateNow_Click ) );

			Panel filterPanel = new Panel();
			filterPanel.Dock = DockStyle.Top;
			filterPanel.Height = 58;
			Label lblFilter = new Label();
			lblFilter.Text = "Text:";
			lblFilter.SetBounds( 6, 9, 34, 20 );
			this.txtFilter.SetBounds( 42, 6, 200, 22 );
			Button btnInclude = new Button();
			btnInclude.Text = "Include";
			btnInclude.SetBounds( 248, 5, 64, 24 );
			btnInclude.Click += new EventHandler( this.btnInclude_Click );
			Button btnExclude = new Button();
			btnExclude.Text = "Exclude";
			btnExclude.SetBounds( 316, 5, 64, 24 );
			btnExclude.Click += new EventHandler( this.btnExclude_Click );
			this.lstFilters.SetBounds( 570, 4, 220, 50 );
			Button btnRemove = new Button();
			btnRemove.Text = "Remove";
			btnRemove.SetBounds( 796, 5, 64, 24 );
			btnRemove.Click += new EventHandler( this.btnRemove_Click );
			filterPanel.Controls.AddRange( new Control[] { lblFilter, this.txtFilter, btnInclude, btnExclude, this.lstFilters, btnRemove } );
			this.chkPriorities = new CheckBox[Priorities.Length];
			for( int c = 0; c < Priorities.Length; c++ )
			{
				CheckBox check = new CheckBox();
				check.Text = Priorities[c].ToString();
				check.Checked = true;
				check.SetBounds( 6 + c * 110, 32, 110, 22 );
				check.CheckedChanged += new EventHandler( this.chkPriority_CheckedChanged );
				this.chkPriorities[c] = check;
				filterPanel.Controls.Add( check );
			}

			this.lvEvents.Dock = DockStyle.Fill;
			this.lvEvents.View = View.Details;
			this.lvEvents.FullRowSelect = true;
			this.lvEvents.HideSelection = false;
			this.lvEvents.MultiSelect = false;
			this.lvEvents.VirtualMode = true;
			this.lvEvents.Columns.Add( "Date", 130, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Severity", 80, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Source", 110, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Module", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Process", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "PID", 50, HorizontalAlignment.Right );
			this.lvEvents.Columns.Add( "TID", 50, HorizontalAlignment.Right );
			this.lvEvents.Columns.Add( "Host", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Message", 400, HorizontalAlignment.Left );
			this.lvEvents.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler( this.lvEvents_RetrieveVirtualItem );
			this.lvEvents.ColumnClick += new ColumnClickEventHandler( this.lvEvents_ColumnClick );
			this.lvEvents.SelectedIndexChanged += new EventHandler( this.lvEvents_SelectedIndexChanged );

			this.txtDetails.Dock = DockStyle.Bottom;
			this.txtDetails.Height = 110;
			this.txtDetails.Multiline = true;
			this.txtDetails.ReadOnly = true;
			this.txtDetails.ScrollBars = ScrollBars.Vertical;
			Splitter splitter = new Splitter();
			splitter.Dock = DockStyle.Bottom;

			this.refreshTimer.Interval = 500;
			this.refreshTimer.Tick += new EventHandler( this.refreshTimer_Tick );

			this.ClientSize = new Size( 1000, 640 );
			this.Controls.AddRange( new Control[] { this.lvEvents, splitter, this.txtDetails, filterPanel, this.statusBar } );
			this.Menu = menu;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Log Viewer";
			UpdateSortHeaders();
		}

		#region Settings

		private void LoadSettings()
		{
			// Settings are read again from the registry on startup, on each option toggle and
			// after the settings dialog returns OK.
			this.mnuCheckForUpdates.Checked = RegistrySettings.CheckForUpdates;
			this.mnuMonitorRecentFiles.Checked = RegistrySettings.MonitorRecentFiles;
			this.mnuZoomOut.Checked = RegistrySettings.ZoomOut;
			this.autoClear = RegistrySettings.AutoClear;
			this.autoClearSize = RegistrySettings.AutoClearSize;

			// Monitoring recent files reads every changed .log file of the watched folders;
			// otherwise only the newest one is followed.
			this.monitor.FileLimit = this.mnuMonitorRecentFiles.Checked ? -1 : 0;
			// Zoomed out, the list takes a smaller font and so shows more rows.
			this.lvEvents.Font = new Font( this.Font.FontFamily, this.mnuZoomOut.Checked ? 8f : 10f );
		}

		private void mnuOption_Click( object sender, EventArgs e )
		{
			MenuItem item = (MenuItem)sender;
			// The new value is written to the registry, and the menu check mark is updated by
			// LoadSettings reading it back.
			bool value = !item.Checked;
			if( item == this.mnuCheckForUpdates )
			{
				RegistrySettings.CheckForUpdates = value;
			}
			else if( item == this.mnuMonitorRecentFiles )
			{
				RegistrySettings.MonitorRecentFiles = value;
			}
			else
			{
				// Any other sender is taken as Zoom Out; only the three option items use this
				// handler.
				RegistrySettings.ZoomOut = value;
			}
			LoadSettings();
		}

		private void mnuSettings_Click( object sender, EventArgs e )
		{
			using( SettingsForm form = new SettingsForm() )
			{
				if( form.ShowDialog( this ) == DialogResult.OK )
				{
					LoadSettings();
				}
			}
		}

		#endregion

		#region Filters and sorting

		public void AddFilter( string text, FilterMode mode )
		{
			// Empty text adds nothing. The same text added twice gives two filters.
			if( text.Length == 0 )
			{
				return;
			}
			this.filters.Add( new LogFilter( text, mode ) );
			this.lstFilters.Items.Add( ( mode == FilterMode.Exclude ? "Exclude: " : "Include: " ) + text );
			// The transform receives a new array holding the whole list, which replaces its
			// previous filters.
			this.transform.Filters = (LogFilter[])this.filters.ToArray( typeof( LogFilter ) );
		}

		public void RemoveFilter( int index )
		{
			// The ListBox reports -1 when nothing is selected, and that case is ignored here.
			if( index < 0 || index >= this.filters.Count )
			{
				return;
			}
			this.filters.RemoveAt( index );
			this.lstFilters.Items.RemoveAt( index );
			this.transform.Filters = (LogFilter[])this.filters.ToArray( typeof( LogFilter ) );
		}

		private void btnInclude_Click( object sender, EventArgs e )
		{
			AddFilter( this.txtFilter.Text, FilterMode.IncludeMatching );
		}

		private void btnExclude_Click( object sender, EventArgs e )
		{
			AddFilter( this.txtFilter.Text, FilterMode.Exclude );
		}

		private void btnRemove_Click( object sender, EventArgs e )
		{
			RemoveFilter( this.lstFilters.SelectedIndex );
		}

		private void chkPriority_CheckedChanged( object sender, EventArgs e )
		{
			// The mask is rebuilt from every checkbox, so unchecking all of them yields None.
			PriorityFilter filter = PriorityFilter.None;
			for( int c = 0; c < Priorities.Length; c++ )
			{
				if( this.chkPriorities[c].Checked )
				{
					filter |= Priorities[c];
				}
			}
			this.transform.PriorityFilter = filter;
		}

		/// <summary>
		/// A column with a sort type sorts by it, ascending; the sorted column again flips the order.
		/// </summary>
		public void SortByColumn( int column )
		{
			LogSortType type = ColumnSortTypes[column];
			if( (int)type < 0 )
			{
				return;
			}
			// Clicking Source sorts by Source ascending; a second click on it flips to descending.
			// Clicking another sortable column resets to ascending.
			if( type == this.transform.SortType )
			{
				this.transform.SortOrder = this.transform.SortOrder == LogSortOrder.Ascending ? LogSortOrder.Descending : LogSortOrder.Ascending;
			}
			else
			{
				this.transform.SortType = type;
				this.transform.SortOrder = LogSortOrder.Ascending;
			}
			UpdateSortHeaders();
		}

		private void UpdateSortHeaders()
		{
			// While the transform is null, the Date header is marked " v". No headers change until
			// the first column click.
			LogSortType type = this.transform == null ? LogSortType.Date : this.transform.SortType;
			bool ascending = this.transform != null && this.transform.SortOrder == LogSortOrder.Ascending;
			for( int c = 0; c < this.lvEvents.Columns.Count; c++ )
			{
				// Strips the earlier marker, so no column name may end in a space, '^' or 'v'.
				string text = this.lvEvents.Columns[c].Text.TrimEnd( ' ', '^', 'v' );
				this.lvEvents.Columns[c].Text = ColumnSortTypes[c] == type ? text + ( ascending ? " ^" : " v" ) : text;
			}
		}

		private void lvEvents_ColumnClick( object sender, ColumnClickEventArgs e )
		{
			SortByColumn( e.Column );
		}

		#endregion

		#region List

		/// <summary>
		/// The names of the severity flags an event carries, e.g. 3 gives "Errors, Warnings".
		/// </summary>
		private static string SeverityText( int priority )
		{
			// Only known flags are named; a priority with no bit in All is shown as its number.
			PriorityFilter flags = (PriorityFilter)priority & PriorityFilter.All;
			return flags == PriorityFilter.None ? priority.ToString() : flags.ToString();
		}

		private void lvEvents_RetrieveVirtualItem( object sender, RetrieveVirtualItemEventArgs e )
		{
			// A null result gives a row of empty cells, because a virtual ListView needs an item
			// for every index it asks for.
			LogData data = this.transform.Retrieve( e.ItemIndex );
			ListViewItem item;
			if( data == null )
			{
				item = new ListViewItem( new string[this.lvEvents.Columns.Count] );
			}
			else
			{
				item = new ListViewItem( new string[] {
					data.Date.ToString( "yyyy-MM-dd HH:mm:ss" ), SeverityText( data.Priority ), data.Source, data.Module,
					data.ProcessName, data.ProcessID.ToString(), data.ThreadID.ToString(), data.HostName, data.Description } );
				// Any row with the Errors bit is red, even when other flags are set too.
				if( ( data.Priority & (int)PriorityFilter.Errors ) != 0 )
				{
					item.ForeColor = Color.Red;
				}
			}
			e.Item = item;
		}

		private void lvEvents_SelectedIndexChanged( object sender, EventArgs e )
		{
			// With no selection the pane is emptied.
			LogData data = this.lvEvents.SelectedIndices.Count == 0 ? null : this.transform.Retrieve( this.lvEvents.SelectedIndices[0] );
			string text = data == null ? string.Empty : string.Format(
				"{0:yyyy-MM-dd HH:mm:ss}  {1}  {2} / {3}  {4} (pid {5}, tid {6})  {7}  {8}\r\n\r\n{9}",
				data.Date, SeverityText( data.Priority ), data.Source, data.Module, data.ProcessName, data.ProcessID, data.ThreadID,
				data.HostName, data.FileName, data.Description );
			// Skips assigning the same text on every timer tick.
			if( this.txtDetails.Text != text )
			{
				this.txtDetails.Text = text;
			}
		}

		// Raised on worker threads with the store locked: only note that the list must refresh.
		private void transform_DataInserted( ILogDataStore sender, LogData data )
		{
			this.dataChanged = true;
		}

		private void refreshTimer_Tick( object sender, EventArgs e )
		{
			// Past AutoClear rows the oldest AutoClearSize go, and the view is rebuilt.
			if( this.store.Count > this.autoClear )
			{
				// Checked once per tick. For example, with autoClear 10000 and autoClearSize 2000,
				// a store of 10001 rows drops to 8001. Retransform then rebuilds the view over the
				// shifted store.
				this.store.RemoveRange( 0, this.autoClearSize );
				this.transform.Retransform();
			}

			int count = (int)this.transform.Count;
			// Cleared right after it is read, so an insert that arrives between the two lines sets
			// the flag again for the next tick.
			bool changed = this.dataChanged;
			this.dataChanged = false;
			// A change in row count forces a repaint even when the flag was not set.
			if( count != this.lvEvents.VirtualListSize )
			{
				this.lvEvents.VirtualListSize = count;
				changed = true;
			}
			if( changed )
			{
				this.lvEvents.Invalidate();
			}
			// A sort or filter moves rows under the selected index without an event: show the row there now.
			lvEvents_SelectedIndexChanged( this, EventArgs.Empty );

			// Shows filtered rows against stored rows, for example "120 of 500 events".
			string status = count + " of " + this.store.Count + " events";
			if( this.feedText.Length > 0 )
			{
				status += "  |  " + this.feedText;
			}
			if( this.progressText.Length > 0 )
			{
				status += "  |  " + this.progressText;
			}
			this.statusBar.Text = status;
		}

		#endregion

		#region File menu

		private void monitor_Progress( LogMonitor sender, LogMonitorEventArgs e )
		{
			// Set when a load begins and cleared by every other event type.
			this.progressText = e.Type == LogMonitorEventType.BeginLoad ? "Loading " + e.LogFile : string.Empty;
		}

		public void OpenFile( string path )
		{
			// Converted to a full path, so a relative path is resolved against the current
			// directory at this moment.
			this.monitor.ImportFile( Path.GetFullPath( path ) );
		}

		public void OpenFolder( string path )
		{
			this.monitor.ImportDirectory( Path.GetFullPath( path ) );
		}

		public void ClearView()
		{
			// Clears through the transform; the list size and status bar catch up on the next
			// tick.
			this.transform.Clear();
			this.txtDetails.Text = string.Empty;
		}

		private void mnuOpenFile_Click( object sender, EventArgs e )
		{
			using( OpenFileDialog dialog = new OpenFileDialog() )
			{
				dialog.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
				if( dialog.ShowDialog( this ) == DialogResult.OK )
				{
					OpenFile( dialog.FileName );
				}
			}
		}

		private void mnuOpenFolder_Click( object sender, EventArgs e )
		{
			using( FolderBrowserDialog dialog = new FolderBrowserDialog() )
			{
				if( dialog.ShowDialog( this ) == DialogResult.OK )
				{
					OpenFolder( dialog.SelectedPath );
				}
			}
		}

		private void mnuClear_Click( object sender, EventArgs e )
		{
			ClearView();
		}

		private void mnuExit_Click( object sender, EventArgs e )
		{
			Close();
		}

		#endregion

		#region Feed

		/// <summary>
		/// Connects to a log feed; its data is imported with the feed's priority filter. Returns
		/// null, or why the feed refused the connection.
		/// </summary>
		public string ConnectFeed( string host, int port, string password, PriorityFilter filter )
		{
			// Any earlier feed is closed first, so only one feed is held at a time.
			Disconnect();
			try
			{
				// If the constructor throws, no feed is kept, the Disconnect item stays disabled
				// and the message is returned.
				LogFeed newFeed = new LogFeed( host, port, password, filter );
				newFeed.NewData += new NewDataEventHandler( this.feed_NewData );
				newFeed.Error += new EventHandler( this.feed_Error );
				this.feed = newFeed;
				this.feedText = "Feed " + host + ":" + newFeed.RemotePort + ( newFeed.Encrypted ? " (encrypted)" : string.Empty );
				this.mnuDisconnect.Enabled = true;
				return null;
			}
			catch( Exception e )
			{
				// The full exception goes to the Trace listeners; the status bar and caller get
				// only the message.
				Trace.WriteLine( e.ToString() );
				this.feedText = "Feed " + host + ": " + e.Message;
				return e.Message;
			}
		}

		public void Disconnect()
		{
			if( this.feed != null )
			{
				this.feed.Close();
				this.feed = null;
				this.feedText = "Disconnected";
			}
			// Disabled even when no feed was connected.
			this.mnuDisconnect.Enabled = false;
		}

		private void feed_NewData( LogFeed sender, byte[] data, string remoteHost )
		{
			// Runs on the feed's thread and imports with the filter chosen when that feed was
			// created.
			this.monitor.ImportData( data, remoteHost, sender.Filter );
		}

		// Raised on the feed's thread when the connection is lost.
		private void feed_Error( object sender, EventArgs e )
		{
			LogFeed lost = (LogFeed)sender;
			// Errors from a feed that was already replaced or closed leave the status unchanged,
			// so a late error from an old feed cannot overwrite a newer connection's text.
			if( lost == this.feed )
			{
				this.feedText = "Connection to the feed " + lost.RemoteHost + " was lost.";
			}
		}

		private void mnuConnect_Click( object sender, EventArgs e )
		{
			using( FeedConnectForm form = new FeedConnectForm() )
			{
				if( form.ShowDialog( this ) == DialogResult.OK )
				{
					string error = ConnectFeed( form.Host, form.Port, form.Password, form.Filter );
					if( error != null )
					{
						MessageBox.Show( this, error, "Connect to Feed", MessageBoxButtons.OK, MessageBoxIcon.Error );
					}
				}
			}
		}

		private void mnuDisconnect_Click( object sender, EventArgs e )
		{
			Disconnect();
		}

		#endregion

		#region Help menu

		private void mnuHelp_Click( object sender, EventArgs e )
		{
			using( HelpForm form = new HelpForm() )
			{
				form.ShowDialog( this );
			}
		}

		private void mnuUpdateNow_Click( object sender, EventArgs e )
		{
			// An 8-byte pointer means a 64-bit process, which selects the 64-bit product name.
			string product = IntPtr.Size == 8 ? "Diagnostics64" : "Diagnostics";
			Version version = typeof( MainForm ).Assembly.GetName().Version;
			using( AutoUpdateWizardForm form = new AutoUpdateWizardForm( product, version ) )
			{
				form.ShowDialog( this );
				// The viewer closes when the update wizard reports that a restart is needed.
				if( form.RestartRequired )
				{
					Close();
				}
			}
		}

		#endregion

		protected override void OnClosed( EventArgs e )
		{
			// The timer stops first so no tick touches the store during teardown. Disconnect then
			// ends feed data, the monitor stops, and the transform is disposed last.
			this.refreshTimer.Stop();
			Disconnect();
			this.monitor.Stop();
			this.transform.Dispose();
			base.OnClosed( e );
		}
	}
}
