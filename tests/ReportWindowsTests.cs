/*
 * Tests drive the report windows through their real modal loops and check what those windows show.
 * Drive runs a start action and pumps messages on the test thread while a 100 ms WinForms timer
 * calls the current step until it returns true. The tick handler and the pump loop share the
 * failure, index and deadline state. Steps poll Application.OpenForms for windows and read private
 * fields by reflection. RunCustomQuery puts a step that types and runs the query ahead of each
 * test's own steps.
 */
using System;
using System.Collections;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brareza.Profiling.UI.Forms;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// Drives the report windows as a user does: a timer acts on the open windows while the forms'
	/// own modal loops run.
	/// </summary>
	internal static class ReportWindows
	{
		/// <summary>
		/// Calls start, then runs each step on a timer tick until it returns true; a step that opens
		/// a modal window must post it with BeginInvoke. After 30 s every window is closed.
		/// </summary>
		public static void Drive( Action start, params Func<bool>[] steps )
		{
			// A step's exception is stored rather than thrown, so it is rethrown on the test
			// thread only after the windows are closed.
			Exception failure = null;
			int index = 0;
			DateTime end = DateTime.Now.AddSeconds( 30 );
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// Only the current step runs on a tick; a step that returns false is retried on
				// the next tick, 100 ms later.
				if ( failure == null && index < steps.Length && DateTime.Now < end )
				{
					try
					{
						if ( steps[ index ]() )
						{
							index++;
						}
					}
					catch ( Exception e )
					{
						failure = e;
					}
				}
				// Closing every form ends any modal loop that start or a step entered, so control
				// returns to Drive.
				if ( failure != null || DateTime.Now >= end )
				{
					CloseAll();
				}
			};
			timer.Start();
			try
			{
				start();
				// When start returns, this loop keeps pumping messages so the remaining steps
				// still get ticks.
				while ( failure == null && index < steps.Length && DateTime.Now < end )
				{
					Application.DoEvents();
					Thread.Sleep( 20 );
				}
			}
			finally
			{
				timer.Dispose();
				CloseAll();
			}
			if ( failure != null )
			{
				throw failure;
			}
			// If index is below steps.Length here, time ran out, and the message names the first
			// step that never returned true.
			Assert.True( index == steps.Length, "Step " + index + " did not complete." );
		}

		public static void CloseAll()
		{
			// OpenForms is copied first because closing a form removes it from the collection
			// being enumerated.
			foreach ( Form form in new ArrayList( Application.OpenForms ) )
			{
				form.Close();
			}
		}

		/// <summary>
		/// Returns null when no form of type T is open, which lets a step poll until the window
		/// appears.
		/// </summary>
		public static T Find<T>() where T : Form
		{
			foreach ( Form form in Application.OpenForms )
			{
				if ( form is T )
				{
					return ( T )form;
				}
			}
			return null;
		}

		public static object Field( object target, string name )
		{
			// A wrong name makes GetField return null, so GetValue throws inside the step and
			// Drive reports that as the failure.
			return target.GetType().GetField( name, BindingFlags.NonPublic | BindingFlags.Instance ).GetValue( target );
		}

		/// <summary>Types path into the open file dialog titled title and presses its Open/Save.</summary>
		public static bool AnswerFileDialog( string title, string path )
		{
			foreach ( Form form in Application.OpenForms )
			{
				if ( form.Text != title || !form.GetType().FullName.StartsWith( "System.Windows.Forms.CommonDialog" ) )
				{
					continue;
				}
				ComboBox fileName = null;
				Button accept = null;
				foreach ( Control control in form.Controls )
				{
					// If several controls match, the last one wins; if none matches, fileName
					// stays null and the assignment below throws.
					if ( control.GetType() == typeof( ComboBox ) && ( ( ComboBox )control ).DropDownStyle == ComboBoxStyle.DropDown )
					{
						fileName = ( ComboBox )control;
					}
					if ( control is Button && ( control.Text == "Open" || control.Text == "Save" ) )
					{
						accept = ( Button )control;
					}
				}
				fileName.Text = path;
				// The click is posted because it closes the modal dialog, and the step must return
				// first.
				form.BeginInvoke( ( MethodInvoker )accept.PerformClick );
				return true;
			}
			return false;
		}

	}

	/// <summary>The report windows over the Firebird stores of ReportStoresFixture.</summary>
	[Collection( "Report stores" )]
	public class ReportWindowsTests : IClassFixture<ReportStoresFixture>
	{
		private readonly ReportStoresFixture stores;

		public ReportWindowsTests( ReportStoresFixture stores )
		{
			this.stores = stores;
		}

		/// <summary>
		/// Opens the custom query window as the menu does, types the query, runs it, then drives the
		/// steps that follow.
		/// </summary>
		private void RunCustomQuery( string query, params Func<bool>[] then )
		{
			// Returns false until the query window is open, so Drive retries it on later ticks.
			Func<bool> typeAndRun = delegate
			{
				CustomQueryForm form = ReportWindows.Find<CustomQueryForm>();
				if ( form == null )
				{
					return false;
				}
				( ( TextBox )ReportWindows.Field( form, "queryText" ) ).Text = query;
				// The click is posted because running the query can open a modal results or error
				// window, which would block this tick.
				form.BeginInvoke( ( MethodInvoker )( ( Button )ReportWindows.Field( form, "runButton" ) ).PerformClick );
				return true;
			};
			// For example, with two follow-up steps this array has three entries, and typeAndRun
			// is at index 0.
			Func<bool>[] steps = new Func<bool>[ then.Length + 1 ];
			steps[ 0 ] = typeAndRun;
			then.CopyTo( steps, 1 );
			ReportWindows.Drive(
				delegate
				{
					CustomQueryForm.CustomQuery( null, stores.SqlStore.ReadConnection, stores.CodeStore.ReadConnection, null );
				}, steps );
		}

		[Fact]
		public void CustomQueryShowsItsRowsInResultsForm()
		{
			DataTable shown = null;
			string count = null;

			RunCustomQuery( "SELECT DatabaseName, ErrorCondition FROM Prf_SqlTrace ORDER BY StartTime",
				delegate
				{
					ResultsForm results = ReportWindows.Find<ResultsForm>();
					if ( results == null )
					{
						return false;
					}
					// The values are captured before the window closes, so the assertions can run
					// after Drive returns.
					shown = ( DataTable )ReportWindows.Field( results, "table" );
					count = ( ( Label )ReportWindows.Field( results, "labelDescription" ) ).Text;
					results.Close();
					return true;
				},
				delegate
				{
					// This step waits for the results window to close before it closes the query
					// window.
					if ( ReportWindows.Find<ResultsForm>() != null )
					{
						return false;
					}
					ReportWindows.Find<CustomQueryForm>().Close();
					return true;
				} );

			Assert.Equal( "3 rows.", count );
			Assert.Equal( "Orders", shown.Rows[ 0 ][ "DatabaseName" ].ToString().Trim() );
			Assert.Equal( "Invalid column name 'x'.", shown.Rows[ 1 ][ "ErrorCondition" ] );
			Assert.Equal( "Stock", shown.Rows[ 2 ][ "DatabaseName" ].ToString().Trim() );
		}

		[Fact]
		public void FailedCustomQueryShowsTheErrorAndNoResults()
		{
			string message = null;
			bool resultsShown = false;

			RunCustomQuery( "SELECT NoSuchColumn FROM Prf_SqlTrace",
				delegate
				{
					// The flag accumulates across ticks, so a results window seen at any poll
					// fails the test.
					resultsShown |= ReportWindows.Find<ResultsForm>() != null;
					foreach ( Form form in Application.OpenForms )
					{
						// The message box has the query window's title but is not a
						// CustomQueryForm, and that is how the two are told apart.
						if ( form.Text == "Custom Query" && !( form is CustomQueryForm ) )
						{
							// Mono's message box paints its text: it is a field of the window.
							foreach ( FieldInfo field in form.GetType().GetFields( BindingFlags.NonPublic | BindingFlags.Instance ) )
							{
								if ( field.FieldType == typeof( string ) )
								{
									// All string fields are concatenated, so the assertions only
									// need the text to appear somewhere in them.
									message += field.GetValue( form );
								}
							}
							form.Close();
							return true;
						}
					}
					return false;
				},
				delegate
				{
					resultsShown |= ReportWindows.Find<ResultsForm>() != null;
					ReportWindows.Find<CustomQueryForm>().Close();
					return true;
				} );

			Assert.False( resultsShown );
			Assert.Contains( "Query failed: ", message );
			// Upper-casing lets the match pass whatever case the database uses for the column name
			// in its error.
			Assert.Contains( "NOSUCHCOLUMN", message.ToUpper() );
		}
	}
}
