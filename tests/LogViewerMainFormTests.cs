/*
 * Drives the log viewer's MainForm through its public methods, buttons, check boxes and menus,
 * checking the rows of its virtual ListView after each step, and also tests LogDataStoreTransform
 * directly. The forms read event lines built by Line, so each test knows every field and can
 * predict filter and sort results. Column 8 of the list holds the message, which WaitForRows
 * compares. The feed test starts the viewer as a second process, and the settings tests change
 * RegistrySettings and then restore the values. Being in the "LogViewer" collection, these tests
 * run one at a time together with LogViewerTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Brareza.LogViewer;
using Brareza.LogViewer.Framework;
using Brareza.LogViewer.UI.Forms;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// The viewer window's jobs: open, filter, sort, clear, feed, settings; and the transform's
	/// rules under them.
	/// </summary>
	[Collection( "LogViewer" )]
	public class LogViewerMainFormTests
	{
		static string Line( int second, int severity, string source, string process, int thread, string message )
		{
			// The second must be 0 to 9 because it follows "10:00:0", so second 3 gives a time
			// ending in 03. The same number also becomes the tickCount.
			return "<event date='Dec 01 10:00:0" + second + "' severity='" + severity + "' source='" + source + "' module='m' process='" +
				process + "' thread='" + thread + "' pid='1' tickCount='" + second + "' hostName='h'>" + message + "</event>\r\n";
		}

		/// <summary>
		/// Four events with seconds 1 to 4, severities 1, 2, 4 and 8, and distinct sources,
		/// processes and threads, so each column sorts them into a different order.
		/// </summary>
		static readonly string FourEvents = Line( 1, 1, "Web", "b.exe", 30, "alpha disk" ) + Line( 2, 2, "Agent", "c.exe", 10, "beta memory" ) +
			Line( 3, 4, "Server", "a.exe", 20, "gamma start" ) + Line( 4, 8, "Db", "d.exe", 40, "alpha stop" );

		static MainForm OpenForm( out ListView list )
		{
			// The form starts with no path arguments and is shown before the ListView is looked
			// up, so every test begins with an empty view.
			MainForm form = new MainForm( new string[0] );
			form.Show();
			list = LogViewerSupport.Find<ListView>( form );
			return form;
		}

		static MenuItem Menu( Form form, string text )
		{
			// Searches only the items one level below the main menu and matches the text exactly,
			// ampersand included. First throws InvalidOperationException when nothing matches.
			return form.Menu.MenuItems.Cast<MenuItem>().SelectMany( m => m.MenuItems.Cast<MenuItem>() ).First( m => m.Text == text );
		}

		[Fact]
		public void OpenedFolderIsFilteredByTextAndPriorityAndSortedByEachColumn()
		{
			string folder = LogViewerSupport.NewFolder();
			Directory.CreateDirectory( Path.Combine( folder, "sub" ) );
			File.WriteAllText( Path.Combine( folder, "one.log" ), Line( 1, 1, "Web", "b.exe", 30, "alpha disk" ) + Line( 2, 2, "Agent", "c.exe", 10, "beta memory" ) );
			// Half the events sit in a subfolder, so listing all four shows that OpenFolder also
			// reads nested folders.
			File.WriteAllText( Path.Combine( folder, "sub", "two.log" ), Line( 3, 4, "Server", "a.exe", 20, "gamma start" ) + Line( 4, 8, "Db", "d.exe", 40, "alpha stop" ) );

			ListView list;
			using( MainForm form = OpenForm( out list ) )
			{
				form.OpenFolder( folder );
				// The default order is newest first: seconds 4, 3, 2, 1.
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha stop", "gamma start", "beta memory", "alpha disk" ) );

				Button include = LogViewerSupport.Find<Button>( form, "Include" );
				TextBox text = LogViewerSupport.Find<TextBox>( include.Parent );
				ListBox filters = LogViewerSupport.Find<ListBox>( form );
				// The lowercase messages pass the uppercase "ALPHA", so the include filter ignores
				// case.
				text.Text = "ALPHA";
				include.PerformClick();
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha stop", "alpha disk" ) );
				text.Text = "disk";
				LogViewerSupport.Find<Button>( form, "Exclude" ).PerformClick();
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha stop" ) );
				// Index 0 is the include filter added first. Removing it leaves only the "disk"
				// exclusion, so three rows come back.
				filters.SelectedIndex = 0;
				LogViewerSupport.Find<Button>( form, "Remove" ).PerformClick();
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha stop", "gamma start", "beta memory" ) );
				filters.SelectedIndex = 0;
				LogViewerSupport.Find<Button>( form, "Remove" ).PerformClick();

				// Unchecking these two hides the severity 1 and 8 events, leaving only severities
				// 2 and 4.
				LogViewerSupport.Find<CheckBox>( form, "Errors" ).Checked = false;
				LogViewerSupport.Find<CheckBox>( form, "Trace" ).Checked = false;
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "gamma start", "beta memory" ) );
				LogViewerSupport.Find<CheckBox>( form, "Errors" ).Checked = true;
				LogViewerSupport.Find<CheckBox>( form, "Trace" ).Checked = true;

				// Column, then the messages in ascending order of that column.
				var sorts = new[] {
					new { Column = 0, Order = new[] { "alpha disk", "beta memory", "gamma start", "alpha stop" } },
					new { Column = 2, Order = new[] { "beta memory", "alpha stop", "gamma start", "alpha disk" } },
					new { Column = 4, Order = new[] { "gamma start", "alpha disk", "beta memory", "alpha stop" } },
					new { Column = 6, Order = new[] { "beta memory", "gamma start", "alpha disk", "alpha stop" } },
					new { Column = 8, Order = new[] { "alpha disk", "alpha stop", "beta memory", "gamma start" } } };
				// For column 6 the threads are 10, 20, 30 and 40, which gives beta, gamma, alpha
				// disk, alpha stop. Columns 2 and 4 order the rows by source and process name in
				// the same way.
				foreach( var sort in sorts )
				{
					// Date starts descending, so its first click gives ascending like the others.
					form.SortByColumn( sort.Column );
					Assert.True( LogViewerSupport.WaitForRows( list, 8, sort.Order ), "ascending by column " + sort.Column );
					form.SortByColumn( sort.Column );
					Assert.True( LogViewerSupport.WaitForRows( list, 8, sort.Order.Reverse().ToArray() ), "descending by column " + sort.Column );
				}
				// Column 1 is clicked only once, and the test checks only the order that first
				// click gives.
				form.SortByColumn( 1 );
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "gamma start", "beta memory", "alpha stop", "alpha disk" ) );
				form.Close();
			}
		}

		[Fact]
		public void OpenedFileIsListedAndClearEmptiesTheView()
		{
			string file = Path.Combine( LogViewerSupport.NewFolder(), "single.log" );
			File.WriteAllText( file, FourEvents );

			ListView list;
			using( MainForm form = OpenForm( out list ) )
			{
				form.OpenFile( file );
				// The size is polled because the list may fill after OpenFile returns.
				Assert.True( LogViewerSupport.WaitFor( () => list.VirtualListSize == 4 ) );
				list.SelectedIndices.Add( 0 );
				// Row 0 is the newest event, so selecting it puts its message in the details box.
				Assert.Contains( "alpha stop", LogViewerSupport.Find<TextBox>( form ).Text );
				// After a sort, a filter and a priority toggle the details show the selected row.
				TextBox details = LogViewerSupport.Find<TextBox>( form );
				// With nothing selected the details must be empty. Otherwise they must end with
				// the selected row's message, the text in column 8.
				Func<bool> showsSelected = () => list.SelectedIndices.Count == 0 ? details.Text.Length == 0 :
					details.Text.EndsWith( list.Items[list.SelectedIndices[0]].SubItems[8].Text );
				form.SortByColumn( 8 );
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha disk", "alpha stop", "beta memory", "gamma start" ) );
				Assert.True( LogViewerSupport.WaitFor( showsSelected ), details.Text );
				form.AddFilter( "alpha", FilterMode.Exclude );
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "beta memory", "gamma start" ) );
				Assert.True( LogViewerSupport.WaitFor( showsSelected ), details.Text );
				list.SelectedIndices.Add( 1 );
				// Unchecking Warnings drops the severity 2 event, and with "alpha" excluded only
				// gamma start is left.
				LogViewerSupport.Find<CheckBox>( form, "Warnings" ).Checked = false;
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "gamma start" ) );
				Assert.True( LogViewerSupport.WaitFor( showsSelected ), details.Text );
				list.SelectedIndices.Add( 0 );
				// Removing the only filter brings both alpha events back, while beta memory stays
				// hidden because Warnings is still off.
				form.RemoveFilter( 0 );
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha disk", "alpha stop", "gamma start" ) );
				Assert.True( LogViewerSupport.WaitFor( showsSelected ), details.Text );
				LogViewerSupport.Find<CheckBox>( form, "Warnings" ).Checked = true;

				// Clear empties both the list and the details box, and the same file can then be
				// opened again.
				Menu( form, "&Clear" ).PerformClick();
				Assert.True( LogViewerSupport.WaitFor( () => list.VirtualListSize == 0 ) );
				Assert.Equal( string.Empty, LogViewerSupport.Find<TextBox>( form ).Text );
				form.OpenFile( file );
				Assert.True( LogViewerSupport.WaitFor( () => list.VirtualListSize == 4 ) );
				form.Close();
			}
		}

		// A feed started as "LogViewer.exe -f -q -l <port> -p secret <dir>": with the password the
		// lines of the feed's priorities appear; a wrong password and a lost connection show.
		[Fact]
		public void FeedLinesAppearAndRefusalsAndLossShow()
		{
			string folder = LogViewerSupport.NewFolder();
			string log = Path.Combine( folder, "feed.log" );
			// The log starts empty; only lines appended after connecting are expected in the form.
			File.WriteAllText( log, string.Empty );
			int port = LogViewerSupport.FreePort();
			// The viewer assembly is launched under mono as a separate feed process listening on a
			// free port.
			ProcessStartInfo info = new ProcessStartInfo( "mono", "\"" + new Uri( typeof( EntryPoint ).Assembly.CodeBase ).LocalPath +
				"\" -f -q -l " + port + " -p secret \"" + folder + "\"" );
			info.UseShellExecute = false;
			Process feedProcess = Process.Start( info );
			ListView list;
			using( MainForm form = OpenForm( out list ) )
			{
				try
				{
					StatusBar status = LogViewerSupport.Find<StatusBar>( form );
					string error = "not tried";
					// The feed process needs time to start listening, so connecting is retried for
					// up to 15 seconds until the refusal text comes back. error keeps the last
					// answer for the failure message.
					Assert.True( LogViewerSupport.WaitFor( () => ( error = form.ConnectFeed( "127.0.0.1", port, "wrong", PriorityFilter.All ) ) == "Invalid password.", 15000 ), error );
					Assert.True( LogViewerSupport.WaitFor( () => status.Text.Contains( "Invalid password." ) ) );

					// A null return means the form connected. Only Errors and Warnings were asked
					// for, so the severity 4 line must not appear and the severity 2 line must.
					Assert.Null( form.ConnectFeed( "127.0.0.1", port, "secret", PriorityFilter.Errors | PriorityFilter.Warnings ) );
					File.AppendAllText( log, Line( 1, 4, "s", "p", 1, "info skipped" ) + Line( 2, 2, "s", "p", 2, "warning shown" ) );
					Assert.True( LogViewerSupport.WaitForRows( list, 8, "warning shown" ) );

					// Killing the feed drops the connection, and the status bar must report it.
					feedProcess.Kill();
					Assert.True( LogViewerSupport.WaitFor( () => status.Text.Contains( "was lost" ) ) );
				}
				finally
				{
					// Kills the process here as well if an assertion failed earlier, so no feed is
					// left listening.
					if( !feedProcess.HasExited )
					{
						feedProcess.Kill();
					}
					feedProcess.WaitForExit( 5000 );
					form.Close();
				}
			}
		}

		[Fact]
		public void SettingsChangedInTheWindowAreKept()
		{
			// Both values are read first, so the second form can be checked against their
			// opposites and the originals restored afterwards.
			bool zoomOut = RegistrySettings.ZoomOut;
			bool monitorRecentFiles = RegistrySettings.MonitorRecentFiles;
			ListView list;
			using( MainForm form = OpenForm( out list ) )
			{
				// Each click toggles a stored setting, which a fresh form reads back.
				Menu( form, "&Zoom Out" ).PerformClick();
				Menu( form, "&Monitor Recent Files" ).PerformClick();
				form.Close();
			}
			using( MainForm form = OpenForm( out list ) )
			{
				Assert.Equal( !zoomOut, Menu( form, "&Zoom Out" ).Checked );
				Assert.Equal( !monitorRecentFiles, Menu( form, "&Monitor Recent Files" ).Checked );
				// Clicking again restores the values the test began with.
				Menu( form, "&Zoom Out" ).PerformClick();
				Menu( form, "&Monitor Recent Files" ).PerformClick();
				form.Close();
			}
			Assert.Equal( zoomOut, RegistrySettings.ZoomOut );
		}

		[Fact]
		public void AutoClearRemovesTheOldestRowsPastTheLimit()
		{
			string file = Path.Combine( LogViewerSupport.NewFolder(), "many.log" );
			File.WriteAllText( file, FourEvents );
			ListView list;
			MainForm form;
			// The limits are set before the form is built and reset right after it. The finally
			// restores the defaults even if construction throws, and the test relies on the form
			// having read the limits by then.
			RegistrySettings.AutoClear = 3;
			RegistrySettings.AutoClearSize = 2;
			try
			{
				form = OpenForm( out list );
			}
			finally
			{
				RegistrySettings.AutoClear = 200000;
				RegistrySettings.AutoClearSize = 50000;
			}
			using( form )
			{
				form.OpenFile( file );
				// Four rows exceed the limit of 3, so the 2 oldest (seconds 1 and 2) are removed
				// and the two newest stay.
				Assert.True( LogViewerSupport.WaitForRows( list, 8, "alpha stop", "gamma start" ) );
				form.Close();
			}
		}

		static LogData Data( string message, int priority, int thread, long tickCount )
		{
			// Only the message, priority, thread and tick count vary; the date and the other
			// fields are the same for every record.
			return new LogData( new DateTime( 2020, 1, 1 ), message, "m", "s", "p", "h", thread, priority, "f", message, tickCount, 1 );
		}

		static void AssertMessages( LogDataStoreTransform transform, params string[] expected )
		{
			string[] messages = null;
			// Polls for up to 5 seconds until the first ten rows match and Count equals the
			// expected number. It then asserts the last snapshot, so a timeout reports the actual
			// messages. At most ten rows are compared.
			LogViewerSupport.WaitFor( () => ( messages = transform.RetrieveRange( 0, 10 ).Select( d => d.Description ).ToArray() ).SequenceEqual( expected ) &&
				transform.Count == expected.Length, 5000 );
			Assert.Equal( expected, messages );
		}

		[Fact]
		public void TransformKeepsRowsPassingEveryFilterAndSharingAPriorityBit()
		{
			using( LogDataStoreTransform transform = new LogDataStoreTransform( new MemoryDataStoreLog() ) )
			{
				transform.Insert( new[] { Data( "Disk full", 1, 1, 1 ), Data( "disk ok", 6, 2, 2 ), Data( "net down", 3, 3, 3 ), Data( "net up", 16, 4, 4 ) } );
				transform.SortOrder = LogSortOrder.Ascending;
				// "DISK" matches both disk messages regardless of case, and excluding "full"
				// removes the first, leaving only "disk ok".
				transform.Filters = new[] { new LogFilter( "DISK", FilterMode.IncludeMatching ), new LogFilter( "full", FilterMode.Exclude ) };
				AssertMessages( transform, "disk ok" );

				transform.Filters = null;
				// A row is kept when its priority shares a bit with the filter. Priorities 1, 6
				// and 3 each share one and 16 shares none, so "net up" is dropped.
				transform.PriorityFilter = PriorityFilter.Errors | PriorityFilter.Informational;
				AssertMessages( transform, "Disk full", "disk ok", "net down" );
				// None has no bits, so every row is dropped.
				transform.PriorityFilter = PriorityFilter.None;
				AssertMessages( transform );
			}
		}

		[Fact]
		public void TransformSortsByTypeAndBreaksTiesByTickCountThenPosition()
		{
			using( LogDataStoreTransform transform = new LogDataStoreTransform( new MemoryDataStoreLog() ) )
			{
				// Sorting by thread puts thread 1 (c, d) before thread 2 (b, a). Within thread 2,
				// tick 5 puts b before a. c and d share tick 7, so insertion order puts c first.
				transform.Insert( new[] { Data( "b", 1, 2, 5 ), Data( "a", 1, 2, 9 ), Data( "c", 1, 1, 7 ), Data( "d", 1, 1, 7 ) } );
				transform.SortType = LogSortType.Tid;
				transform.SortOrder = LogSortOrder.Ascending;
				AssertMessages( transform, "c", "d", "b", "a" );
				transform.SortOrder = LogSortOrder.Descending;
				// Descending reverses the whole comparison, tie-breaks included, so d now comes
				// before c.
				AssertMessages( transform, "a", "b", "d", "c" );
				transform.SortType = LogSortType.Description;
				// Sorting by description keeps the descending order set above.
				AssertMessages( transform, "d", "c", "b", "a" );
			}
		}
	}
}
