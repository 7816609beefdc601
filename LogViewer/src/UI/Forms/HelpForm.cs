/*
 * Shows the fixed Usage text in a read-only, scrollable box with a Close button. A monospaced font
 * keeps the columns of the switch descriptions lined up. Close has focus at the start and is both
 * the Accept and the Cancel button, so Enter or Esc also closes the window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// The usage of the command-line switches read by EntryPoint.
	/// </summary>
	public class HelpForm : Form
	{
		/// <summary>
		/// Lines end in \r\n because a multiline TextBox breaks lines only on that pair.
		/// </summary>
		public const string Usage =
			"Usage:\r\n" +
			"\r\n" +
			"LogViewer.exe [<directory> | <file> ...]\r\n" +
			"    Opens the viewer. Each directory is watched for *.log files (the first replaces\r\n" +
			"    the default watch list); each file is imported once.\r\n" +
			"\r\n" +
			"LogViewer.exe -h | -? | /h | /?\r\n" +
			"    Shows this help.\r\n" +
			"\r\n" +
			"LogViewer.exe -f [-q] [-l <port>] [-p <password>] [-e] [<directory> ...]\r\n" +
			"    Runs a log feed: the lines appended to the *.log files of the directories\r\n" +
			"    (the first replaces the default watch list) are sent to connected viewers.\r\n" +
			"    -q             quiet: no window; runs until the process is ended\r\n" +
			"    -l <port>      the port to listen on (default 7849)\r\n" +
			"    -p <password>  viewers must give this password to connect\r\n" +
			"    -e             encrypt the feed (RSA key exchange, AES-256)\r\n";

		private TextBox txtUsage;
		private Button btnClose;

		public HelpForm()
		{
			this.txtUsage = new TextBox();
			this.btnClose = new Button();

			this.txtUsage.Multiline = true;
			this.txtUsage.ReadOnly = true;
			this.txtUsage.ScrollBars = ScrollBars.Vertical;
			this.txtUsage.Font = new Font( FontFamily.GenericMonospace, 9f );
			this.txtUsage.Text = Usage;
			this.txtUsage.Location = new Point( 8, 8 );
			this.txtUsage.Size = new Size( 624, 300 );
			this.txtUsage.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			this.btnClose.Text = "Close";
			this.btnClose.Location = new Point( 557, 316 );
			this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			// DialogResult closes the form when it is shown with ShowDialog. The Click handler
			// also calls Close, so the button works when the form is shown modelessly too.
			this.btnClose.DialogResult = DialogResult.OK;
			this.btnClose.Click += new EventHandler( this.btnClose_Click );

			this.ClientSize = new Size( 640, 348 );
			this.Controls.AddRange( new Control[] { this.txtUsage, this.btnClose } );
			this.ActiveControl = this.btnClose;
			this.AcceptButton = this.btnClose;
			this.CancelButton = this.btnClose;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Log Viewer Help";
		}

		private void btnClose_Click( object sender, EventArgs e )
		{
			this.Close();
		}
	}
}
