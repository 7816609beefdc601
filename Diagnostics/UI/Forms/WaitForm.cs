using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// A small modal "please wait" window shown while a delegate runs on another thread.
	/// </summary>
	public class WaitForm : Form
	{
		private Label messageLabel;
		private Delegate method;
		private object[] args;
		private object result;
		private Exception error;

		private WaitForm( string text, Delegate method, object[] args )
		{
			this.method = method;
			this.args = args;

			messageLabel = new Label();
			messageLabel.Dock = DockStyle.Fill;
			messageLabel.TextAlign = ContentAlignment.MiddleCenter;
			messageLabel.Text = text;
			Controls.Add( messageLabel );

			ClientSize = new Size( 240, 64 );
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Please wait";
		}

		/// <summary>
		/// Runs method with args off the UI thread behind a modal window showing text, and returns
		/// its result; an exception it throws is thrown again here.
		/// </summary>
		public static object Invoke( string text, IWin32Window owner, Delegate method, params object[] args )
		{
			using( WaitForm form = new WaitForm( text, method, args ) )
			{
				form.ShowDialog( owner );
				if( form.error != null )
					ExceptionDispatchInfo.Capture( form.error ).Throw();
				return form.result;
			}
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );
			Thread thread = new Thread( new ThreadStart( Run ) );
			thread.IsBackground = true;
			thread.Start();
		}

		private void Run()
		{
			try
			{
				result = method.DynamicInvoke( args );
			}
			catch( TargetInvocationException exception )
			{
				error = exception.InnerException;
			}
			catch( Exception exception )
			{
				error = exception;
			}
			BeginInvoke( new MethodInvoker( Close ) );
		}
	}
}
