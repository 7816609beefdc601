/*
 * Tests for the report run window and the report browser window, each driven on the UI thread by
 * ReportWindows.Drive. Each test gives Drive an opening action, then checks that return false
 * until the window, page or file they wait for is there, and true once their step is done. Private
 * controls such as the browser and toolbar buttons are reached by field name through
 * ReportWindows.Field. Toolbar clicks are posted with Press, so a file dialog a click opens is
 * answered by the next check, not by the code that pressed.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.Reporting;
using Brareza.Profiling.UI.Forms;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// RunReportForm and the browser window (ReportBrowserForm over the web browser stand-in).
	/// </summary>
	[Collection( "Report stores" )]
	public class ReportWindowsBrowserTests : IClassFixture<ReportStoresFixture>
	{
		/// <summary>
		/// Shared fixture that supplies the SQL and code store connections and the temporary folder
		/// both tests write into.
		/// </summary>
		private readonly ReportStoresFixture stores;

		public ReportWindowsBrowserTests( ReportStoresFixture stores )
		{
			this.stores = stores;
		}

		private static AxSHDocVw.AxWebBrowser Browser( ReportBrowserForm form )
		{
			// Looks the control up by its designer field name, so renaming axWebBrowser1 in the
			// form breaks every test that reads the page.
			return ( AxSHDocVw.AxWebBrowser )ReportWindows.Field( form, "axWebBrowser1" );
		}

		/// <summary>The target of the link of the shown page whose text is text.</summary>
		private static string LinkTarget( AxSHDocVw.AxWebBrowser browser, string text )
		{
			// The foreach cast assumes every child of the browser is a LinkLabel; any other
			// control type throws InvalidCastException here.
			foreach ( LinkLabel line in browser.Controls )
			{
				foreach ( LinkLabel.Link link in line.Links )
				{
					// Compares the visible span of each link with text, and the first match wins;
					// for example a line "Name Total Duration (ms)" with a link at Start 5, Length
					// 19 yields "Total Duration (ms)".
					if ( line.Text.Substring( link.Start, link.Length ) == text )
					{
						return ( string )link.LinkData;
					}
				}
			}
			// Puts the page text in the failure message so a missing or renamed header can be
			// seen.
			throw new Exception( "No link " + text + " in " + browser.PageText );
		}

		/// <summary>Presses a toolbar button of the browser window as a click does.</summary>
		private static void Press( ReportBrowserForm form, string button )
		{
			ToolBar toolBar = ( ToolBar )ReportWindows.Field( form, "toolBar" );
			ToolBarButton toolBarButton = ( ToolBarButton )ReportWindows.Field( form, button );
			// OnButtonClick is protected on ToolBar, so it is called by reflection; this raises
			// the form's ButtonClick handlers just as a real click would.
			MethodInfo onClick = typeof( ToolBar ).GetMethod( "OnButtonClick", BindingFlags.NonPublic | BindingFlags.Instance );
			// BeginInvoke posts the click and returns at once, so a dialog the handler opens
			// doesn't block the step that called Press.
			form.BeginInvoke( ( MethodInvoker )delegate { onClick.Invoke( toolBar, new object[] { new ToolBarButtonClickEventArgs( toolBarButton ) } ); } );
		}

		private static IReport PerformanceReport()
		{
			ReportsModule reports = new ReportsModule();
			reports.Initialize();
			return reports.GetReport( @"$\Standard\Code\Performance Report" );
		}

		[Fact]
		public void RunReportShowsProgressThenTheBrowserAndSortLinksResort()
		{
			ReportsModule reports = new ReportsModule();
			reports.Initialize();
			IReport report = reports.GetReport( @"$\Standard\Code\Performance Report" );
			Hashtable parameters = new Hashtable();
			parameters[ "BatchMode" ] = "BatchMode";
			string progress = null;
			ReportBrowserForm browserForm = null;
			string sortLink = null;

			ReportWindows.Drive(
				delegate
				{
					RunReportForm.RunReport( null, reports.Repository, report, stores.SqlStore.ReadConnection, stores.CodeStore.ReadConnection, null, parameters );
				},
				delegate
				{
					RunReportForm running = ReportWindows.Find<RunReportForm>();
					// Records the progress window only the first time a check sees it; the test
					// later requires that this happened at least once before the browser replaced
					// it.
					if ( running != null && progress == null )
					{
						// Joins the window title and the reportLabel text so that both are read
						// while the form still exists.
						progress = running.Text + ( ( Label )ReportWindows.Field( running, "reportLabel" ) ).Text;
					}
					browserForm = ReportWindows.Find<ReportBrowserForm>();
					// Drive keeps polling this check until the browser window has opened.
					return browserForm != null;
				},
				delegate
				{
					AxSHDocVw.AxWebBrowser browser = Browser( browserForm );
					Assert.Equal( "Performance Report", browserForm.Text );
					// The report's default order: longest total first.
					Assert.True( browser.PageText.IndexOf( "Shop.Stock.Reserve" ) < browser.PageText.IndexOf( "Shop.Cart.Checkout" ), browser.PageText );
					// Keeps the first sort target so its scheme can be asserted once Drive has
					// returned.
					sortLink = LinkTarget( browser, "Total Duration (ms)" );
					// Clicking the header reverses the order, so the shorter total, Checkout, now
					// comes first.
					browser.ClickLink( sortLink );
					Assert.True( browser.PageText.IndexOf( "Shop.Cart.Checkout" ) < browser.PageText.IndexOf( "Shop.Stock.Reserve" ), browser.PageText );
					// The header link is looked up again, since the new page carries a new target,
					// and a second click restores longest-first.
					browser.ClickLink( LinkTarget( browser, "Total Duration (ms)" ) );
					Assert.True( browser.PageText.IndexOf( "Shop.Stock.Reserve" ) < browser.PageText.IndexOf( "Shop.Cart.Checkout" ), browser.PageText );
					return true;
				} );

			Assert.StartsWith( "profiler://sort?", sortLink );
			Assert.NotNull( progress );
		}

		[Fact]
		public void ResultsViewerOpensASavedReportAndSavesItAsHtml()
		{
			// The report's results, saved as .prr from the browser that shows them.
			IReport report = PerformanceReport();
			// Collects the report's results in a DataSet, which the browser window shows directly.
			DataSetResultsWriter writer = new DataSetResultsWriter( report.Name );
			Hashtable connections = stores.Connections();
			ReportHandle handle = report.BeginRun( writer, connections, new Hashtable(), null );
			// Polls for up to 300 × 100 ms = 30 s; EndRun still runs if the report has not
			// finished, and the error check then decides the test.
			for ( int i = 0; i < 300 && !report.IsComplete( handle ); i++ )
			{
				Thread.Sleep( 100 );
			}
			report.EndRun( handle );
			Assert.Null( report.GetError( handle ) );

			string prr = Path.Combine( stores.Folder, "results.prr" );
			string html = Path.Combine( stores.Folder, "results.htm" );
			ReportBrowserForm viewer = null;

			ReportWindows.Drive(
				delegate
				{
					ReportBrowserForm shown = new ReportBrowserForm();
					shown.ShowDataSet( writer.DataSet );
					shown.Show();
					// The next check answers the "Save Results" dialog this click opens, giving it
					// the .prr path.
					Press( shown, "toolBarSave" );
				},
				delegate { return ReportWindows.AnswerFileDialog( "Save Results", prr ); },
				delegate
				{
					// Waits until the file is written and the browser is still open, then closes
					// it so the viewer opens the file anew.
					if ( !File.Exists( prr ) || ReportWindows.Find<ReportBrowserForm>() == null )
					{
						return false;
					}
					ReportWindows.Find<ReportBrowserForm>().Close();
					// The Results Viewer: an empty browser window.
					viewer = new ReportBrowserForm();
					viewer.Show();
					// Opens the saved .prr in a fresh, empty window, which proves the file holds
					// the results.
					Press( viewer, "toolBarOpen" );
					return true;
				},
				delegate { return ReportWindows.AnswerFileDialog( "Open Results", prr ); },
				delegate
				{
					// A report row appearing on the page shows that the opened file has been
					// loaded.
					if ( Browser( viewer ).PageText.IndexOf( "Shop.Cart.Checkout" ) < 0 )
					{
						return false;
					}
					// The next check answers the HTML save dialog, and the last check waits until
					// that file has any bytes.
					Press( viewer, "toolBarSaveHtml" );
					return true;
				},
				delegate { return ReportWindows.AnswerFileDialog( "Save Results as HTML", html ); },
				delegate { return File.Exists( html ) && new FileInfo( html ).Length > 0; } );

			// The final check passes as soon as the file is non-empty, so this pause gives the
			// writer time to finish before the file is read.
			Thread.Sleep( 200 );
			string text = File.ReadAllText( html );
			Assert.Contains( "Shop.Stock.Reserve", text );
			// The HTML holds durations as table cells with two decimals.
			Assert.Contains( "<TD>40.00</TD>", text );
		}
	}
}
