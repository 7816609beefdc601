using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.Tests
{
	/// <summary>
	/// Shared by the LogViewer tests: temp folders (tests.runsettings gives the tests their own registry), event lines, and
	/// bounded waits that keep windows responsive.
	/// </summary>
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

		public static T Find<T>( Control parent ) where T : Control
		{
			foreach( Control child in parent.Controls )
			{
				T found = child as T ?? Find<T>( child );
				if( found != null )
				{
					return found;
				}
			}
			return null;
		}
	}
}
