using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// Takes one line typed into a DebugConsole.
	/// </summary>
	public delegate void DebugConsoleCommandHandler( string command );

	/// <summary>
	/// A console window on its own UI thread: each line typed is echoed and handed to the command
	/// handler, and the trace output, where the handlers write their replies, is shown above.
	/// Closed is raised on the console's thread.
	/// </summary>
	public class DebugConsole : Form
	{
		private TextBox outputText;
		private TextBox commandText;
		private DebugConsoleCommandHandler handler;
		private ConsoleTraceListener listener;

		private class ConsoleTraceListener : TraceListener
		{
			private DebugConsole console;

			public ConsoleTraceListener( DebugConsole console )
			{
				this.console = console;
			}

			public override void Write( string message )
			{
				console.WriteOutput( message );
			}

			public override void WriteLine( string message )
			{
				console.WriteOutput( message + Environment.NewLine );
			}
		}

		private DebugConsole( DebugConsoleCommandHandler handler )
		{
			this.handler = handler;

			outputText = new TextBox();
			outputText.Dock = DockStyle.Fill;
			outputText.Multiline = true;
			outputText.ReadOnly = true;
			outputText.ScrollBars = ScrollBars.Both;
			outputText.WordWrap = false;
			outputText.BackColor = Color.Black;
			outputText.ForeColor = Color.Silver;
			outputText.Font = new Font( FontFamily.GenericMonospace, 8.25F );

			commandText = new TextBox();
			commandText.Dock = DockStyle.Bottom;
			commandText.Font = outputText.Font;
			commandText.KeyDown += new KeyEventHandler( CommandKeyDown );

			Controls.Add( outputText );
			Controls.Add( commandText );
			ClientSize = new Size( 560, 320 );
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Debug Console";
		}

		/// <summary>
		/// Creates and shows the console on a new UI thread, whose loop ends when the console closes.
		/// With trace true the console shows the trace output until then.
		/// </summary>
		public static DebugConsole CreateAsync( DebugConsoleCommandHandler handler, bool trace )
		{
			DebugConsole console = null;
			ManualResetEvent created = new ManualResetEvent( false );
			Thread thread = new Thread( delegate()
			{
				console = new DebugConsole( handler );
				IntPtr handle = console.Handle;
				if( trace )
				{
					console.listener = new ConsoleTraceListener( console );
					Trace.Listeners.Add( console.listener );
				}
				created.Set();
				Application.Run( console );
			} );
			thread.IsBackground = true;
			thread.SetApartmentState( ApartmentState.STA );
			thread.Name = "DebugConsole";
			thread.Start();
			created.WaitOne();
			created.Close();
			return console;
		}

		public new void Show()
		{
			if( InvokeRequired )
				Invoke( new MethodInvoker( Show ) );
			else
				base.Show();
		}

		public new void Hide()
		{
			if( InvokeRequired )
				Invoke( new MethodInvoker( Hide ) );
			else
				base.Hide();
		}

		/// <summary>
		/// Appends text to the output, from any thread.
		/// </summary>
		private void WriteOutput( string text )
		{
			if( InvokeRequired )
			{
				if( IsHandleCreated )
					BeginInvoke( new WriteOutputDelegate( WriteOutput ), new object[] { text } );
				return;
			}
			outputText.AppendText( text );
		}

		private delegate void WriteOutputDelegate( string text );

		private void CommandKeyDown( object sender, KeyEventArgs e )
		{
			if( e.KeyCode != Keys.Enter )
				return;
			e.SuppressKeyPress = true;
			string command = commandText.Text;
			commandText.Text = string.Empty;
			WriteOutput( "> " + command + Environment.NewLine );
			try
			{
				handler( command );
			}
			catch( Exception exception )
			{
				WriteOutput( exception.Message + Environment.NewLine );
			}
		}

		protected override void OnClosed( EventArgs e )
		{
			if( listener != null )
				Trace.Listeners.Remove( listener );
			base.OnClosed( e );
		}
	}
}
