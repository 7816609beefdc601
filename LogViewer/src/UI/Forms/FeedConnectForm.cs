/*
 * Builds a fixed-size connect dialog in code: labelled rows for host, port and password, then one
 * checkbox per priority, all checked at first. The caller reads the results through the properties
 * after the dialog closes with OK. Filter ORs together the priorities whose boxes are checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// Asks for a log feed's host, port, password and the priorities to import from it.
	/// </summary>
	public class FeedConnectForm : Form
	{
		/// <summary>
		/// This order sets both the checkbox order and the flag each checkbox adds to Filter.
		/// </summary>
		private static readonly PriorityFilter[] Priorities = new PriorityFilter[] {
			PriorityFilter.Errors, PriorityFilter.Warnings, PriorityFilter.Informational, PriorityFilter.Trace, PriorityFilter.Verbose };

		private TextBox txtHost = new TextBox();
		private NumericUpDown numPort = new NumericUpDown();
		private TextBox txtPassword = new TextBox();
		private CheckBox[] chkPriorities = new CheckBox[Priorities.Length];

		public FeedConnectForm()
		{
			AddRow( "Host:", this.txtHost, 10 );
			this.txtHost.Text = "localhost";
			AddRow( "Port:", this.numPort, 40 );
			// Maximum is raised before Value is set, because NumericUpDown's default Maximum of
			// 100 would reject a larger port with an exception.
			this.numPort.Maximum = 65535;
			this.numPort.Value = LogFeedSource.DefaultPort;
			AddRow( "Password:", this.txtPassword, 70 );
			this.txtPassword.PasswordChar = '*';
			for( int c = 0; c < Priorities.Length; c++ )
			{
				this.chkPriorities[c] = new CheckBox();
				this.chkPriorities[c].Text = Priorities[c].ToString();
				this.chkPriorities[c].Checked = true;
				// Three boxes per row, 100 pixels apart and 24 down per row: box 4 lands in column
				// 1, row 1, at (190, 124).
				this.chkPriorities[c].SetBounds( 90 + ( c % 3 ) * 100, 100 + ( c / 3 ) * 24, 100, 22 );
				this.Controls.Add( this.chkPriorities[c] );
			}

			Button btnOK = new Button();
			btnOK.Text = "Connect";
			// Setting DialogResult on a button is what closes the modal dialog with that result.
			btnOK.DialogResult = DialogResult.OK;
			btnOK.SetBounds( 240, 160, 75, 25 );
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.SetBounds( 320, 160, 75, 25 );
			this.Controls.AddRange( new Control[] { btnOK, btnCancel } );
			this.AcceptButton = btnOK;
			this.CancelButton = btnCancel;
			this.ClientSize = new Size( 405, 195 );
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Connect to Feed";
		}

		private void AddRow( string label, Control control, int top )
		{
			Label lbl = new Label();
			lbl.Text = label;
			lbl.SetBounds( 10, top + 3, 78, 20 );
			control.SetBounds( 90, top, 305, 22 );
			this.Controls.AddRange( new Control[] { lbl, control } );
		}

		public string Host
		{
			get { return this.txtHost.Text.Trim(); }
		}

		public int Port
		{
			get { return (int)this.numPort.Value; }
		}

		/// <summary>
		/// Null when no password is given.
		/// </summary>
		public string Password
		{
			// Kept exactly as typed; unlike Host, it is not trimmed.
			get { return this.txtPassword.Text.Length == 0 ? null : this.txtPassword.Text; }
		}

		public PriorityFilter Filter
		{
			get
			{
				// Starts from None, so unchecking every box gives None.
				PriorityFilter filter = PriorityFilter.None;
				for( int c = 0; c < Priorities.Length; c++ )
				{
					if( this.chkPriorities[c].Checked )
					{
						filter |= Priorities[c];
					}
				}
				return filter;
			}
		}
	}
}
