/*
 * Exercises the diagnostics UI controls and dialogs in shown forms: a two-page wizard that passes
 * data between pages, the wait form that runs work on another thread, link clicks in the rich text
 * box, the debug console's command round trip, and the performance graph's painting. Small private
 * subclasses expose protected members (wizard buttons, OnMouseUp, OnPaint) so the tests can press,
 * click and render directly. Pump keeps the message loop running while timer-driven work catches
 * up.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Diagnostics.UI.Forms;
using Xunit;

namespace Brareza.Tests
{
	/// <summary>
	/// The Brareza.Diagnostics controls and dialogs, under Xvfb.
	/// </summary>
	public class ControlsTests
	{
		/// <summary>
		/// Runs the message loop until done returns true or the time runs out. It does not fail on
		/// timeout, so callers assert the condition afterwards.
		/// </summary>
		private static void Pump( Func<bool> done, int milliseconds )
		{
			Stopwatch watch = Stopwatch.StartNew();
			while( !done() && watch.ElapsedMilliseconds < milliseconds )
			{
				Application.DoEvents();
				Thread.Sleep( 10 );
			}
		}

		private class OptionsPage : WelcomeWizardBasePage
		{
			public bool Allow = true;
			public int Backs;

			/// <summary>
			/// Returning false keeps the wizard on this page; otherwise the page stores two values
			/// for the next page before letting the base move on.
			/// </summary>
			protected override bool OnNextPage()
			{
				if( !Allow )
					return false;
				Wizard.SetWizardData( "TraceType", "Both" );
				Wizard.SetWizardData( "Compressed", false );
				return base.OnNextPage();
			}

			/// <summary>
			/// Counts calls so the test can check whether going Back reached this page's hook.
			/// </summary>
			protected override void OnBackPage()
			{
				Backs++;
			}
		}

		private class FinishPage : StandardWizardBasePage
		{
			public string TraceType;
			public bool Compressed;

			/// <summary>
			/// Reads the handed-on values when the page is shown. The defaults are the opposite of
			/// what the first page stores, so a missing value shows up as a failed assert.
			/// </summary>
			protected override void OnPageActive()
			{
				base.OnPageActive();
				TraceType = Wizard.GetWizardDataString( "TraceType", "none" );
				Compressed = Wizard.GetWizardDataBoolean( "Compressed", true );
			}
		}

		/// <summary>
		/// Exposes the protected Next and Back buttons so the test can click them.
		/// </summary>
		private class TestWizard : WizardBaseForm
		{
			public Button Next { get { return btnNext; } }
			public Button Back { get { return btnBack; } }
		}

		[Fact]
		public void WizardMovesBetweenPagesAndHandsOnData()
		{
			using( TestWizard wizard = new TestWizard() )
			{
				OptionsPage first = new OptionsPage();
				FinishPage last = new FinishPage();
				wizard.AddWizardPage( first );
				wizard.AddWizardPage( last );
				wizard.Show();
				Assert.True( first.Visible );
				Assert.False( wizard.BackButtonEnabled );

				// With Allow false, the Next click leaves the first page showing.
				first.Allow = false;
				wizard.Next.PerformClick();
				Assert.True( first.Visible );
				Assert.False( last.Visible );

				first.Allow = true;
				wizard.Next.PerformClick();
				Assert.False( first.Visible );
				Assert.True( last.Visible );
				Assert.Equal( "Both", last.TraceType );
				Assert.False( last.Compressed );
				Assert.True( wizard.BackButtonEnabled );

				// Back from the last page shows the first page again without calling the first
				// page's OnBackPage.
				wizard.Back.PerformClick();
				Assert.True( first.Visible );
				Assert.Equal( 0, first.Backs );

				// The first click goes forward to the last page; the second finishes the wizard
				// with OK.
				wizard.Next.PerformClick();
				wizard.Next.PerformClick();
				Assert.Equal( DialogResult.OK, wizard.DialogResult );
			}
		}

		private delegate int WorkDelegate( int value );

		[Fact]
		public void WaitFormReturnsResultAndRethrows()
		{
			using( Form owner = new Form() )
			{
				owner.Show();
				int uiThread = Thread.CurrentThread.ManagedThreadId;
				int workThread = uiThread;
				// Runs the delegate with argument 21 off the UI thread and hands back its return
				// value. The recorded thread id proves it did not run on the caller's thread.
				object result = WaitForm.Invoke( "Clearing...", owner, new WorkDelegate( delegate( int value )
				{
					workThread = Thread.CurrentThread.ManagedThreadId;
					Thread.Sleep( 100 );
					return value * 2;
				} ), 21 );
				Assert.Equal( 42, result );
				Assert.NotEqual( uiThread, workThread );

				// An exception thrown in the work reaches the caller as the same type with the
				// same message.
				InvalidOperationException error = Assert.Throws<InvalidOperationException>( delegate
				{
					WaitForm.Invoke( "Stopping...", owner, new MethodInvoker( delegate { throw new InvalidOperationException( "stop failed" ); } ) );
				} );
				Assert.Equal( "stop failed", error.Message );
			}
		}

		private class ClickableText : RichTextBoxEx
		{
			/// <summary>
			/// Clicks just inside the glyph at charIndex by calling OnMouseUp directly, with a
			/// point offset 2 right and 3 down from the character's top-left corner.
			/// </summary>
			public void ClickAt( int charIndex )
			{
				Point point = GetPositionFromCharIndex( charIndex );
				OnMouseUp( new MouseEventArgs( MouseButtons.Left, 1, point.X + 2, point.Y + 3, 0 ) );
			}
		}

		[Fact]
		public void RichTextLinkClickReportsTarget()
		{
			using( Form form = new Form() )
			{
				ClickableText text = new ClickableText();
				text.Dock = DockStyle.Fill;
				text.ReadOnly = true;
				form.Controls.Add( text );
				string clicked = null;
				text.LinkClicked += delegate( object sender, LinkClickedEventArgs e ) { clicked = e.LinkText; };
				form.Show();

				text.Text = "old";
				text.Text = string.Empty;
				text.AppendText( "Rows over " );
				// A link shows its text and keeps a hidden target; a click reports the two joined
				// as text#target.
				text.InsertLink( "10 ms", "Dur" );
				text.AppendText( " in " );
				text.InsertLink( "Orders", "6f9619ff-8b86-d011-b42d-00c04fc964ff", text.TextLength );
				text.Select( text.TextLength, 0 );
				text.SelectedText = " only";
				// Setting the same plain text again keeps the links, since the clicks below still
				// report them.
				text.SetPlainText( text.Text );
				Application.DoEvents();
				Assert.Equal( "Rows over 10 ms in Orders only", text.Text );

				// Index 2 lies in the plain word before the links; index 11 lies inside the first
				// link, which starts at index 10.
				text.ClickAt( 2 );
				Assert.Null( clicked );
				text.ClickAt( 11 );
				Assert.Equal( "10 ms#Dur", clicked );
				text.ClickAt( text.Text.IndexOf( "Orders" ) + 1 );
				Assert.Equal( "Orders#6f9619ff-8b86-d011-b42d-00c04fc964ff", clicked );

				clicked = null;
				// Assigning new Text drops the links, so the same position is plain text again.
				text.Text = "Rows over 10 ms";
				text.ClickAt( 11 );
				Assert.Null( clicked );
			}
		}

		[Fact]
		public void DebugConsoleHandsCommandToHandlerAndShowsReply()
		{
			string received = null;
			// The handler runs for each entered command. What it writes to Trace is expected in
			// the console's output pane, together with the echoed command.
			DebugConsole console = DebugConsole.CreateAsync( delegate( string command )
			{
				received = command;
				Trace.WriteLine( "reply to " + command );
			}, true );
			bool closed = false;
			console.Closed += delegate { closed = true; };
			console.Show();

			string output = null;
			// The console's controls are reached through Invoke, on the thread that owns them.
			// Every child is taken to be a TextBox, the read-only one being the output.
			console.Invoke( new MethodInvoker( delegate
			{
				TextBox input = null, shown = null;
				foreach( Control control in console.Controls )
				{
					TextBox box = (TextBox)control;
					if( box.ReadOnly )
						shown = box;
					else
						input = box;
				}
				input.Text = "status";
				// Enter is delivered through the protected OnKeyDown by reflection; it sends the
				// command and clears the input.
				typeof( Control ).GetMethod( "OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance )
					.Invoke( input, new object[] { new KeyEventArgs( Keys.Enter ) } );
				output = shown.Text;
				Assert.Equal( string.Empty, input.Text );
			} ) );
			Assert.Equal( "status", received );
			Assert.Contains( "> status", output );
			Assert.Contains( "reply to status", output );

			// Closes the console on its own thread; Closed has fired by the time Invoke returns.
			console.Invoke( new MethodInvoker( console.Close ) );
			Assert.True( closed );
		}

		private class PaintedGraph : PerformanceGraph
		{
			/// <summary>
			/// Paints through OnPaint onto a bitmap of the control's size, cleared to BackColor
			/// first, so pixels can be read without a screen capture.
			/// </summary>
			public Bitmap Render()
			{
				Bitmap bitmap = new Bitmap( Width, Height );
				using( Graphics graphics = Graphics.FromImage( bitmap ) )
				{
					graphics.Clear( BackColor );
					OnPaint( new PaintEventArgs( graphics, ClientRectangle ) );
				}
				return bitmap;
			}
		}

		[Fact]
		public void PerformanceGraphDrawsGatheredValues()
		{
			using( Form form = new Form() )
			{
				PaintedGraph graph = new PaintedGraph();
				graph.Size = new Size( 200, 60 );
				graph.Sources = 2;
				graph.Interval = 20;
				graph.UnitColor = Color.FromArgb( 64, 64, 64 );
				int ticks = 0;
				// Called on each gathering tick: source 0 is always 500 in red, and source 1 is
				// always 0 in lime.
				graph.GatherChartInfo += delegate( object sender, GatherChartInfoEventArgs e )
				{
					ticks++;
					e.Value[0] = 500;
					e.Value[1] = 0;
					e.GraphColor[0] = Color.Red;
					e.GraphColor[1] = Color.Lime;
				};
				form.Controls.Add( graph );
				form.Show();
				// Lets the 20 ms timer fire at least five times, waiting at most 5 seconds.
				Pump( delegate { return ticks >= 5; }, 5000 );
				Assert.True( ticks >= 5 );

				using( Bitmap bitmap = graph.Render() )
				{
					// The largest value runs along the top, zero along the bottom.
					Assert.Equal( Color.Red.ToArgb(), bitmap.GetPixel( 195, 2 ).ToArgb() );
					// x 195 is 5 pixels from the right edge of the 200-wide graph, and y 58 is two
					// pixels above its bottom. The middle row at y 30 must not be red.
					Assert.Equal( Color.Lime.ToArgb(), bitmap.GetPixel( 195, 58 ).ToArgb() );
					Assert.NotEqual( Color.Red.ToArgb(), bitmap.GetPixel( 195, 30 ).ToArgb() );
				}
			}
		}
	}
}
