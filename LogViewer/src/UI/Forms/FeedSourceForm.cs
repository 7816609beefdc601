using System;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// The log feed's window: shows the feed's trace lines while it runs. Closing it stops the
	/// feed (EntryPoint joins the thread that runs it).
	/// </summary>
	public class FeedSourceForm : Form
	{
		/// <summary>
		/// Collects trace lines from any thread; the window takes them on its timer.
		/// </summary>
		private class LineListener : TraceListener
		{
			private StringBuilder pending = new StringBuilder();

			public override void Write( string message )
			{
				lock( this.pending )
				{
					this.pending.Append( message );
				}
			}

			public override void WriteLine( string message )
			{
				Write( message + "\r\n" );
			}

			public string Take()
			{
				lock( this.pending )
				{
					string text = this.pending.ToString();
					this.pending.Length = 0;
					return text;
				}
			}
		}

		private LineListener listener;
		private TextBox txtTrace;
		private System.Windows.Forms.Timer timer;

		private FeedSourceForm( LineListener listener )
		{
			this.listener = listener;
			this.txtTrace = new TextBox();
			this.timer = new System.Windows.Forms.Timer();

			this.txtTrace.Multiline = true;
			this.txtTrace.ReadOnly = true;
			this.txtTrace.ScrollBars = ScrollBars.Both;
			this.txtTrace.WordWrap = false;
			this.txtTrace.Dock = DockStyle.Fill;
			this.txtTrace.Font = new Font( FontFamily.GenericMonospace, 9f );

			this.timer.Interval = 250;
			this.timer.Tick += new EventHandler( this.timer_Tick );
			this.timer.Start();

			this.ClientSize = new Size( 600, 300 );
			this.Controls.Add( this.txtTrace );
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Log Feed (close to stop the feed)";
		}

		/// <summary>
		/// Shows the window on a new thread and returns that thread, which ends when the window
		/// closes. Trace lines are collected from this call on, so none written meanwhile is lost.
		/// </summary>
		public static Thread ShowAsync()
		{
			LineListener listener = new LineListener();
			Trace.Listeners.Add( listener );

			Thread thread = new Thread( new ParameterizedThreadStart( Run ) );
			thread.SetApartmentState( ApartmentState.STA );
			thread.Start( listener );
			return thread;
		}

		private static void Run( object listener )
		{
			try
			{
				Application.Run( new FeedSourceForm( (LineListener)listener ) );
			}
			finally
			{
				Trace.Listeners.Remove( (LineListener)listener );
			}
		}

		private void timer_Tick( object sender, EventArgs e )
		{
			string text = this.listener.Take();
			if( text.Length > 0 )
			{
				this.txtTrace.AppendText( text );
			}
		}
	}
}
