using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Brareza.LogViewer.Framework;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// The viewer: a LogMonitor feeds a MemoryDataStoreLog, a LogDataStoreTransform filters and
	/// sorts it, and a virtual list shows the transform's rows, newest first by default.
	/// </summary>
	public class MainForm : Form
	{
		private MemoryDataStoreLog store;
		private LogDataStoreTransform transform;
		private LogMonitor monitor;
		private volatile bool dataChanged;
		private volatile string progressText = string.Empty;

		private ListView lvEvents;
		private StatusBar statusBar;
		private Timer refreshTimer;

		/// <summary>
		/// Directories on the command line are watched (the first replaces the default watch
		/// list); files are imported once.
		/// </summary>
		public MainForm( string[] args )
		{
			InitializeComponent();

			this.store = new MemoryDataStoreLog();
			this.transform = new LogDataStoreTransform( this.store );
			this.transform.DataInserted += new DataInsertedEventHandler( this.transform_DataInserted );
			this.monitor = new LogMonitor( this.transform );
			this.monitor.Progress += new LogMonitorEventHandler( this.monitor_Progress );
			this.monitor.FileLimit = RegistrySettings.MonitorRecentFiles ? -1 : 0;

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
					this.monitor.ImportFile( Path.GetFullPath( arg ) );
				}
			}

			this.monitor.Start();
			this.refreshTimer.Start();
		}

		private void InitializeComponent()
		{
			this.lvEvents = new ListView();
			this.statusBar = new StatusBar();
			this.refreshTimer = new Timer();

			this.lvEvents.Dock = DockStyle.Fill;
			this.lvEvents.View = View.Details;
			this.lvEvents.FullRowSelect = true;
			this.lvEvents.HideSelection = false;
			this.lvEvents.MultiSelect = false;
			this.lvEvents.VirtualMode = true;
			this.lvEvents.Columns.Add( "Date", 120, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Severity", 80, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Source", 110, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Module", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Process", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "PID", 50, HorizontalAlignment.Right );
			this.lvEvents.Columns.Add( "TID", 50, HorizontalAlignment.Right );
			this.lvEvents.Columns.Add( "Host", 90, HorizontalAlignment.Left );
			this.lvEvents.Columns.Add( "Message", 400, HorizontalAlignment.Left );
			this.lvEvents.RetrieveVirtualItem += new RetrieveVirtualItemEventHandler( this.lvEvents_RetrieveVirtualItem );

			this.refreshTimer.Interval = 500;
			this.refreshTimer.Tick += new EventHandler( this.refreshTimer_Tick );

			this.ClientSize = new Size( 1000, 600 );
			this.Controls.Add( this.lvEvents );
			this.Controls.Add( this.statusBar );
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Log Viewer";
		}

		/// <summary>
		/// The names of the severity flags an event carries, e.g. 3 gives "Errors, Warnings".
		/// </summary>
		internal static string SeverityText( int priority )
		{
			PriorityFilter flags = (PriorityFilter)priority & PriorityFilter.All;
			return flags == PriorityFilter.None ? priority.ToString() : flags.ToString();
		}

		private void lvEvents_RetrieveVirtualItem( object sender, RetrieveVirtualItemEventArgs e )
		{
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
				if( ( data.Priority & (int)PriorityFilter.Errors ) != 0 )
				{
					item.ForeColor = Color.Red;
				}
			}
			e.Item = item;
		}

		// Raised on worker threads with the store locked: only note that the list must refresh.
		private void transform_DataInserted( ILogDataStore sender, LogData data )
		{
			this.dataChanged = true;
		}

		private void monitor_Progress( LogMonitor sender, LogMonitorEventArgs e )
		{
			this.progressText = e.Type == LogMonitorEventType.BeginLoad ? "Loading " + e.LogFile : string.Empty;
		}

		private void refreshTimer_Tick( object sender, EventArgs e )
		{
			RefreshList();
		}

		/// <summary>
		/// Brings the list to the transform's row count and the status line to the counts.
		/// </summary>
		internal void RefreshList()
		{
			int count = (int)this.transform.Count;
			bool changed = this.dataChanged;
			this.dataChanged = false;
			if( count != this.lvEvents.VirtualListSize )
			{
				this.lvEvents.VirtualListSize = count;
				changed = true;
			}
			if( changed )
			{
				this.lvEvents.Invalidate();
			}

			string status = count + " of " + this.store.Count + " events";
			if( this.progressText.Length > 0 )
			{
				status += "  |  " + this.progressText;
			}
			this.statusBar.Text = status;
		}

		protected override void OnClosed( EventArgs e )
		{
			this.refreshTimer.Stop();
			this.monitor.Stop();
			this.transform.Dispose();
			base.OnClosed( e );
		}
	}
}
