/*
 * Starts the log viewer. Main looks at the first argument for a dash or slash switch: "?" or "h"
 * shows the help form, and "f" runs a feed source instead of the viewer. Otherwise it may run an
 * update check, then runs MainForm with all arguments. StartFeedSource reads every argument for
 * its own switches and for directory paths, starts the feed, and then blocks until the status
 * form's thread ends, or forever in quiet mode. Exceptions that reach Main, ShowUsage or
 * CheckForUpdates are written to Trace and not rethrown.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Brareza.Diagnostics;
using Brareza.Diagnostics.Support;
using Brareza.Diagnostics.AutoUpdate;
using Brareza.Diagnostics.UI.Forms;
using Brareza.LogViewer.Framework;
using Brareza.LogViewer.UI.Forms;

namespace Brareza.LogViewer
{
	public class EntryPoint
	{
		private EntryPoint()
		{

		}

		[STAThread]
		public static void Main( string[] args )
		{
			try
			{
				// Requiring a length above 1 makes args[0][1] safe to read. For example, "-f"
				// passes, while a lone "-" or an unknown letter such as "-x" falls through to the
				// normal window.
				if( args.Length > 0 && args[0].Length > 1 )
				{
					if( args[0][0] == '-' || args[0][0] == '/' )
					{
						switch( args[0][1] )
						{
							case '?':
							case 'h':
							case 'H':
								ShowUsage();
								return;

							case 'f':
							case 'F':
								StartFeedSource( args );
								return;
						}
					}
				}

				// If the update wizard reports that a restart is required, Main returns without
				// opening the main window.
				if( RegistrySettings.CheckForUpdates && CheckForUpdates() )
				{
					return;
				}

				Application.Run( new MainForm( args ) );
			}
			catch( Exception e )
			{
				Trace.WriteLine( e.ToString() );
			}
		}

		/// <summary>
		/// Puts the cursor on the last console row before the prompt.
		/// </summary>
		static void WaitForEnter()
		{
			ConsoleSupport.CursorPosition = new System.Drawing.Point( 0, ConsoleSupport.Size.Height - 1 );
			Console.Write( "Press enter to continue..." );
			Console.ReadLine();
		}

		static void ShowUsage()
		{
			try
			{
				Application.Run( new HelpForm() );
			}
			catch( Exception e )
			{
				Trace.WriteLine( e.ToString() );
			}
		}

		static bool CheckForUpdates()
		{
			try
			{
				if( !RegistrySettings.CheckForUpdates )
				{
					return false;
				}

				string product;
				// Pointer size in bits: 8 bytes in a 64-bit process gives 64 and selects the
				// 64-bit product name.
				int platform = Marshal.SizeOf( typeof( IntPtr ) ) * 8;
				if( platform == 64 )
				{
					product = "Diagnostics64";
				}
				else
				{
					product = "Diagnostics";
				}

				Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

				UpdateService service = new UpdateService();
				UpdateDescriptor[] updates = service.GetUpdates( product, version );
				if( updates != null && updates.Length > 0 )
				{
					AutoUpdateWizardForm form = new AutoUpdateWizardForm( product, version, updates );
					form.ShowDialog();

					// Returns true only when updates were offered and the wizard then asks for a
					// restart. No updates, or any exception, gives false.
					return form.RestartRequired;
				}

				return false;
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Failed to check for updates." );
				Trace.WriteLine( e.ToString() );

				return false;
			}
		}

		static void StartFeedSource( string[] args )
		{
			LogFeedSource feedSource = new LogFeedSource();
			bool resetWatchList = false;
			bool quiet = false;

			for( int c = 0; c < args.Length; c++ )
			{
				string arg = args[c];
				switch( arg )
				{
					case "-q":
					case "-Q":
						quiet = true;
						break;

					case "-p":
					case "-P":
						// A switch that takes a value uses the next argument through ++c. If the
						// switch is the last argument, it is ignored.
						if( c < args.Length - 1 )
						{
							feedSource.Password = args[++c];
						}
						break;

					case "-e":
					case "-E":
						feedSource.Encrypted = true;
						break;

					case "-l":
					case "-L":
						if( c < args.Length - 1 )
						{
							try
							{
								// A port that is not a number is swallowed, so Port keeps its
								// previous value.
								feedSource.Port = int.Parse( args[++c] );
							}
							catch
							{
							}
						}
						break;

					default:
						try
						{
							if( System.IO.Directory.Exists( arg ) )
							{
								// The first directory argument replaces the existing watch list
								// and later ones are added to it, so "C:\a C:\b" leaves exactly
								// those two.
								if( !resetWatchList )
								{
									feedSource.WatchList.Clear();
									resetWatchList = true;
								}

								feedSource.WatchList.Add( arg );
							}
						}
						catch
						{
						}
						break;
				}
			}

			System.Threading.Thread thread = null;
			if( !quiet )
			{
				thread = FeedSourceForm.ShowAsync();
			}

			try
			{
				feedSource.Start();
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Failed to activate feed: " + e.Message );
				return;
			}

			// In quiet mode there is no form thread to wait on, so the process sleeps forever and
			// never reaches Stop. Otherwise Stop runs once the form thread ends.
			if( thread == null )
			{
				System.Threading.Thread.Sleep( System.Threading.Timeout.Infinite );
			}
			else
			{
				thread.Join();
			}

			try
			{
				feedSource.Stop();
			}
			catch
			{
			}
		}
	}
}
