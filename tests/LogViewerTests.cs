using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Brareza.Diagnostics.AutoUpdate;
using Brareza.LogViewer;
using Brareza.LogViewer.UI.Forms;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// The LogViewer's command-line jobs (help, feed source, viewer) and the rules they rest on.
	/// </summary>
	[Collection( "LogViewer" )]
	public class LogViewerTests
	{
		static readonly string ExePath = new Uri( typeof( EntryPoint ).Assembly.CodeBase ).LocalPath;

		public LogViewerTests()
		{
			Assert.NotNull( LogViewerSupport.Root );
		}

		[Fact]
		public void HelpShowsEverySwitch()
		{
			using( HelpForm form = new HelpForm() )
			{
				form.Show();
				string text = LogViewerSupport.Find<TextBox>( form ).Text;
				foreach( string option in new[] { "-h", "-?", "-f", "-q", "-l <port>", "-p <password>", "-e", "<directory>", "7849" } )
				{
					Assert.Contains( option, text );
				}
			}
		}

		static Process StartFeed( string arguments )
		{
			ProcessStartInfo info = new ProcessStartInfo( "mono", "\"" + ExePath + "\" " + arguments );
			info.UseShellExecute = false;
			info.WorkingDirectory = LogViewerSupport.Root;
			// Mono's default trace listener writes the feed's trace lines to standard output.
			info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
			info.RedirectStandardOutput = true;
			return Process.Start( info );
		}

		static LogFeed Connect( int port, string password )
		{
			DateTime end = DateTime.UtcNow.AddSeconds( 15 );
			while( true )
			{
				try
				{
					return new LogFeed( "127.0.0.1", port, password, PriorityFilter.All );
				}
				catch( SocketException )
				{
					if( DateTime.UtcNow > end )
					{
						throw;
					}
					Thread.Sleep( 100 );
				}
			}
		}

		static string Refusal( int port, string password )
		{
			IOException e = Assert.Throws<IOException>( () => new LogFeed( "127.0.0.1", port, password, PriorityFilter.All ) );
			return e.Message;
		}

		// The feed, run as "LogViewer.exe -f -q -l <port> -p <password> -e <dir>", sends an
		// encrypted client exactly the bytes appended after it connected, chunk after chunk; a
		// client that left is dropped, and the next one gets only what comes after it connected,
		// a new file once and nothing for a touched file.
		[Fact]
		public void FeedSendsAppendedBytesToClientsWithThePassword()
		{
			string folder = LogViewerSupport.NewFolder();
			string log = Path.Combine( folder, "server.log" );
			File.WriteAllText( log, LogViewerSupport.Event( "Dec 01 10:00:00", 1, "old", 1, "before connect" ) );

			int port = LogViewerSupport.FreePort();
			// The folder is given relative to the feed's working folder, as a user types it.
			Process feedProcess = StartFeed( "-f -q -l " + port + " -p secret -e " + Path.GetFileName( folder ) );
			TcpClient stalled = null;
			try
			{
				for( int client = 0; client < 2; client++ )
				{
					// A client that never answers holds up the next one for a while only.
					Task<LogFeed> connecting = Task.Run( () => Connect( port, "secret" ) );
					Assert.True( connecting.Wait( 30000 ) );
					stalled = stalled ?? new TcpClient( "127.0.0.1", port );
					using( LogFeed feed = connecting.Result )
					{
						Assert.True( feed.Encrypted );
						Assert.True( feed.PasswordProtected );
						MemoryStream received = new MemoryStream();
						bool wholeEvents = true;
						feed.NewData += delegate( LogFeed sender, byte[] data, string host )
						{
							lock( received )
							{
								received.Write( data, 0, data.Length );
								wholeEvents &= data.Length == 0 || Encoding.UTF8.GetString( data ).TrimEnd().EndsWith( "</event>" );
							}
						};

						string expected = string.Empty;
						for( int c = 0; c < 2; c++ )
						{
							string line = LogViewerSupport.Event( "Dec 01 10:00:0" + c, 2, "new", c, "appended " + client + c );
							// The first event comes in two writes; the feed sends it whole.
							if( c == 0 )
							{
								File.AppendAllText( log, line.Substring( 0, 40 ) );
								Thread.Sleep( 1500 );
							}
							File.AppendAllText( c == 1 && client == 1 ? Path.Combine( folder, "new.log" ) : log, c == 0 ? line.Substring( 40 ) : line );
							expected += line;
							Assert.True( LogViewerSupport.WaitFor( () => { lock( received ) return received.Length >= expected.Length; } ) );
						}
						File.SetLastWriteTimeUtc( log, DateTime.UtcNow.AddMinutes( 1 ) );
						Thread.Sleep( 1000 );
						lock( received )
						{
							Assert.Equal( expected, Encoding.UTF8.GetString( received.ToArray() ) );
							Assert.True( wholeEvents );
						}
					}
					// The client that left is found out by the next push.
					File.AppendAllText( log, LogViewerSupport.Event( "Dec 01 10:00:09", 2, "new", 9, "after leaving " + client ) );
					Thread.Sleep( 1000 );
				}

				Assert.Equal( "Invalid password.", Refusal( port, "wrong" ) );
				Assert.Equal( "Feed is password protected.", Refusal( port, null ) );
			}
			finally
			{
				feedProcess.Kill();
				feedProcess.WaitForExit( 5000 );
				stalled?.Close();
			}
			Assert.Contains( ": Disconnected.", feedProcess.StandardOutput.ReadToEnd() );

			// A feed stopped and started again listens again.
			LogFeedSource source = new LogFeedSource();
			source.WatchList.Clear();
			source.Port = LogViewerSupport.FreePort();
			source.Start();
			try
			{
				Connect( source.Port, null ).Close();
				source.Stop();
				source.Start();
				Assert.True( Task.Run( () => Connect( source.Port, null ).Close() ).Wait( 30000 ) );
			}
			finally
			{
				source.Stop();
			}
		}

		[Fact]
		public void FeedWindowShowsTraceLinesAndItsThreadEndsWhenClosed()
		{
			Thread thread = FeedSourceForm.ShowAsync();
			Trace.WriteLine( "Feed marker line" );
			Form form = null;
			// The window runs its own message loop: this thread waits without pumping, as Mono's X
			// events would otherwise go to the wrong loop.
			Assert.True( SpinWait.SpinUntil( () => ( form = Application.OpenForms.OfType<FeedSourceForm>().FirstOrDefault() ) != null && form.IsHandleCreated, 10000 ) );
			Assert.True( SpinWait.SpinUntil( () => ( ( string )form.Invoke( new Func<string>( () => LogViewerSupport.Find<TextBox>( form ).Text ) ) ).Contains( "Feed marker line" ), 10000 ) );

			form.Invoke( new MethodInvoker( form.Close ) );
			Assert.True( thread.Join( 5000 ) );
		}

		// "LogViewer.exe <dir>": the events of the folder's .log files are listed, newest first,
		// and an event appended while the window is open shows at the top.
		[Fact]
		public void ViewerListsTheFolderEventsAndThoseAppended()
		{
			string folder = LogViewerSupport.NewFolder();
			File.WriteAllText( Path.Combine( folder, "a.log" ), LogViewerSupport.Event( "Dec 01 10:00:01", 1, "a", 1, "first" ) +
				LogViewerSupport.Event( "Dec 01 10:00:03", 4, "a", 2, "third" ) );
			File.WriteAllText( Path.Combine( folder, "b.log" ), LogViewerSupport.Event( "Dec 01 10:00:02", 2, "b", 3, "second" ) );

			using( MainForm form = new MainForm( new[] { folder } ) )
			{
				form.Show();
				ListView list = LogViewerSupport.Find<ListView>( form );
				Assert.True( LogViewerSupport.WaitFor( () => list.VirtualListSize == 3 ) );
				// The event comes in two writes; the monitor reads the first half alone.
				string fourth = LogViewerSupport.Event( "Dec 01 10:00:04", 8, "b", 4, "fourth" );
				File.AppendAllText( Path.Combine( folder, "b.log" ), fourth.Substring( 0, 40 ) );
				Thread.Sleep( 1500 );
				File.AppendAllText( Path.Combine( folder, "b.log" ), fourth.Substring( 40 ) );
				Assert.True( LogViewerSupport.WaitFor( () => list.VirtualListSize == 4 ) );

				string[] messages = Enumerable.Range( 0, 4 ).Select( i => list.Items[i].SubItems[8].Text ).ToArray();
				Assert.Equal( new[] { "fourth", "third", "second", "first" }, messages );
				form.Close();
			}
		}

		static MemoryDataStoreLog Import( string text, PriorityFilter filter, int expected )
		{
			MemoryDataStoreLog store = new MemoryDataStoreLog();
			LogMonitor monitor = new LogMonitor( store );
			monitor.ImportData( Encoding.UTF8.GetBytes( text ), "feed", filter );
			Assert.True( LogViewerSupport.WaitFor( () => store.Count >= expected, 5000 ) );
			return store;
		}

		[Fact]
		public void EventsAreParsedWithTheirFieldsAndYear()
		{
			int nextMonth = DateTime.Now.Month % 12 + 1;
			string later = new DateTime( 2000, nextMonth, 5 ).ToString( "MMM", System.Globalization.CultureInfo.InvariantCulture );
			string text = "<event date='" + later + " 05 08:09:10' severity='2' source='src' module='mod' process='p.exe' thread='7' pid='99' tickCount='123456789012' hostName='h1'>text \u0001 &amp; more</event>";

			LogData data = Import( text, PriorityFilter.All, 1 ).Retrieve( 0 );
			Assert.Equal( "text ? & more", data.Description );
			Assert.Equal( new object[] { 2, "src", "mod", "p.exe", 7, 99, 123456789012L, "h1", "feed" },
				new object[] { data.Priority, data.Source, data.Module, data.ProcessName, data.ThreadID, data.ProcessID, data.TickCount, data.HostName, data.FileName } );
			// A month after the current one can only be last year's.
			int year = nextMonth == 1 ? DateTime.Now.Year : DateTime.Now.Year - 1;
			Assert.Equal( new DateTime( year, nextMonth, 5, 8, 9, 10 ), data.Date );

			// An apostrophe inside the source attribute breaks the XML: the batch is mended, and
			// every event of it kept.
			string batch = LogViewerSupport.Event( "Dec 01 10:00:00", 1, "O'Brien", 1, "one" ) +
				LogViewerSupport.Event( "Dec 01 10:00:01", 1, "s", 2, "two" ) + LogViewerSupport.Event( "Dec 01 10:00:02", 1, "s", 3, "three" );
			MemoryDataStoreLog store = Import( batch, PriorityFilter.All, 3 );
			Assert.Equal( new[] { "one", "two", "three" }, store.RetrieveRange( 0, 10 ).Select( d => d.Description ).ToArray() );
			Assert.Equal( "OBrien", store.Retrieve( 0 ).Source );
		}

		[Fact]
		public void ImportKeepsOnlyEventsOfTheFilterAndDropsRepeats()
		{
			string line = LogViewerSupport.Event( "Dec 01 10:00:00", 1, "s", 1, "error" );
			string text = line + LogViewerSupport.Event( "Dec 01 10:00:00", 4, "s", 1, "info" ) + LogViewerSupport.Event( "Dec 01 10:00:00", 3, "s", 1, "both" );
			MemoryDataStoreLog store = Import( text, PriorityFilter.Errors, 2 );
			Thread.Sleep( 200 );
			Assert.Equal( new[] { "error", "both" }, store.RetrieveRange( 0, 10 ).Select( d => d.Description ).ToArray() );

			store.Insert( new[] { store.Retrieve( 0 ) } );
			Assert.Equal( 2, store.Count );
		}

		[Fact]
		public void UpdateCheckWithoutServiceFindsNothingQuickly()
		{
			Stopwatch watch = Stopwatch.StartNew();
			Assert.Empty( new UpdateService().GetUpdates( "Diagnostics", new Version( 1, 0 ) ) );
			try
			{
				Environment.SetEnvironmentVariable( UpdateService.UrlVariable, "http://127.0.0.1:" + LogViewerSupport.FreePort() + "/" );
				Assert.Empty( new UpdateService().GetUpdates( "Diagnostics", new Version( 1, 0 ) ) );
			}
			finally
			{
				Environment.SetEnvironmentVariable( UpdateService.UrlVariable, null );
			}
			Assert.True( watch.ElapsedMilliseconds < 3000 );
		}

		// The update check against the stand-in service (stubs/update_server.py) on this machine.
		[Fact]
		public void UpdateCheckListsTheNewerUpdatesOfTheService()
		{
			string folder = LogViewerSupport.NewFolder();
			foreach( string name in new[] { "Diagnostics-1.0.0.0.msi", "Diagnostics-1.2.0.0.msi", "Diagnostics64-2.0.0.0.msi" } )
			{
				File.WriteAllText( Path.Combine( folder, name ), name );
			}
			File.WriteAllText( Path.Combine( folder, "Diagnostics-1.2.0.0.txt" ), "Faster feed" );
			int port = LogViewerSupport.FreePort();
			string script = Path.Combine( Path.GetDirectoryName( ExePath ), "..", "..", "..", "stubs", "update_server.py" );

			Process server = Process.Start( new ProcessStartInfo( "python3", "\"" + script + "\" \"" + folder + "\" " + port ) { UseShellExecute = false } );
			try
			{
				Environment.SetEnvironmentVariable( UpdateService.UrlVariable, "http://127.0.0.1:" + port );
				UpdateDescriptor[] updates = null;
				Assert.True( LogViewerSupport.WaitFor( () => ( updates = new UpdateService().GetUpdates( "Diagnostics", new Version( 1, 0, 0, 0 ) ) ).Length > 0 ) );
				UpdateDescriptor update = Assert.Single( updates );
				Assert.Equal( new Version( 1, 2, 0, 0 ), update.Version );
				Assert.Equal( "Faster feed", update.Description );
				Assert.Equal( "http://127.0.0.1:" + port + "/files/Diagnostics-1.2.0.0.msi", update.Url );
			}
			finally
			{
				Environment.SetEnvironmentVariable( UpdateService.UrlVariable, null );
				server.Kill();
				server.WaitForExit( 5000 );
			}
		}
	}
}
