using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.Tests
{
	/// <summary>
	/// Shared by the LogViewer tests: temp folders (tests.runsettings gives the tests their own registry), event lines, and
	/// bounded waits that keep windows responsive.
	/// </summary>
	/// <summary>
	/// The LogViewer's window tests run alone, not beside other tests' windows.
	/// </summary>
	[Xunit.CollectionDefinition( "LogViewer", DisableParallelization = true )]
	public class LogViewerCollection
	{
	}

	internal static class LogViewerSupport
	{
		static LogViewerSupport()
		{
			string root = Path.Combine( Path.GetTempPath(), "lvtests-" + Guid.NewGuid().ToString( "N" ) );
			Directory.CreateDirectory( root );
			Environment.SetEnvironmentVariable( "BRAREZA_UPDATE_URL", null );
			Root = root;
		}

		public static readonly string Root;

		/// <summary>
		/// A port no one listens on now (so a process a crashed run left behind can't answer).
		/// </summary>
		public static int FreePort()
		{
			TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
			listener.Start();
			int port = ( (IPEndPoint)listener.LocalEndpoint ).Port;
			listener.Stop();
			return port;
		}

		public static string NewFolder()
		{
			string path = Path.Combine( Root, Guid.NewGuid().ToString( "N" ) );
			Directory.CreateDirectory( path );
			return path;
		}

		public static string Event( string date, int severity, string source, int thread, string message )
		{
			return "<event date='" + date + "' severity='" + severity + "' source='" + source + "' module='mod' process='proc.exe' thread='" +
				thread + "' pid='42' tickCount='" + thread + "' hostName='host'>" + message + "</event>\r\n";
		}

		public static bool WaitFor( Func<bool> condition, int milliseconds = 10000 )
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds( milliseconds );
			while( !condition() )
			{
				if( DateTime.UtcNow > end )
				{
					return false;
				}
				Application.DoEvents();
				Thread.Sleep( 20 );
			}
			return true;
		}

		public static T Find<T>( Control parent, string text = null ) where T : Control
		{
			foreach( Control child in parent.Controls )
			{
				T found = child as T;
				if( found == null || ( text != null && found.Text != text ) )
				{
					found = Find<T>( child, text );
				}
				if( found != null )
				{
					return found;
				}
			}
			return null;
		}

		/// <summary>
		/// One column of the rows a list shows, top to bottom.
		/// </summary>
		public static string[] Rows( ListView list, int column )
		{
			string[] rows = new string[list.VirtualListSize];
			for( int c = 0; c < rows.Length; c++ )
			{
				rows[c] = list.Items[c].SubItems[column].Text;
			}
			return rows;
		}

		public static bool WaitForRows( ListView list, int column, params string[] expected )
		{
			return WaitFor( () => string.Join( "|", Rows( list, column ) ) == string.Join( "|", expected ) );
		}
	}
}
