/*
 * Edits stored viewer and log settings in one fixed-size dialog. The constructor loads each
 * control from RegistrySettings and LogMonitor, and only btnOK_Click writes them back, so Cancel
 * or closing the window leaves everything unchanged. The server log severities appear as
 * checkboxes, one per flag in Severities, checked where the current LogOptions has that flag.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.LogViewer.Framework;

namespace Brareza.LogViewer.UI.Forms
{
	/// <summary>
	/// The viewer's auto clear sizes and the server and agent log settings. OK stores them.
	/// </summary>
	public class SettingsForm : Form
	{
		/// <summary>
		/// This order sets the checkbox layout and the flag each box maps to.
		/// </summary>
		private static readonly LogOptions[] Severities = new LogOptions[] {
			LogOptions.Errors, LogOptions.Warnings, LogOptions.Informational, LogOptions.Trace, LogOptions.Verbose };

		private NumericUpDown numAutoClear = new NumericUpDown();
		private NumericUpDown numAutoClearSize = new NumericUpDown();
		private TextBox txtLogDirectory = new TextBox();
		private TextBox txtAgentLogDirectory = new TextBox();
		private CheckBox[] chkSeverities = new CheckBox[Severities.Length];

		public SettingsForm()
		{
			AddRow( "Auto clear above (rows):", this.numAutoClear, 10 );
			// Maximum is raised before Value so a stored count above NumericUpDown's default
			// Maximum of 100 does not throw. It also keeps the later (int) casts in range.
			this.numAutoClear.Maximum = int.MaxValue;
			this.numAutoClear.Value = RegistrySettings.AutoClear;
			AddRow( "Rows removed then:", this.numAutoClearSize, 40 );
			this.numAutoClearSize.Maximum = int.MaxValue;
			this.numAutoClearSize.Value = RegistrySettings.AutoClearSize;
			AddRow( "Server log folder:", this.txtLogDirectory, 70 );
			this.txtLogDirectory.Text = LogMonitor.NSLogDirectory;
			AddRow( "Agent log folder:", this.txtAgentLogDirectory, 100 );
			this.txtAgentLogDirectory.Text = LogMonitor.NSAgentLogDirectory;
			Label lblSeverity = new Label();
			lblSeverity.Text = "Server logs:";
			lblSeverity.SetBounds( 10, 133, 150, 20 );
			this.Controls.Add( lblSeverity );
			LogOptions options = LogMonitor.NSLogOptions;
			for( int c = 0; c < Severities.Length; c++ )
			{
				this.chkSeverities[c] = new CheckBox();
				this.chkSeverities[c].Text = Severities[c].ToString();
				// A box is checked when its flag is set in options.
				this.chkSeverities[c].Checked = ( options & Severities[c] ) != 0;
				// Three boxes per row at x 160, 260 and 360; box 3 starts the second row at y 154.
				this.chkSeverities[c].SetBounds( 160 + ( c % 3 ) * 100, 130 + ( c / 3 ) * 24, 100, 22 );
				this.Controls.Add( this.chkSeverities[c] );
			}

			Button btnOK = new Button();
			btnOK.Text = "OK";
			btnOK.DialogResult = DialogResult.OK;
			btnOK.SetBounds( 300, 190, 75, 25 );
			// Click runs before the DialogResult closes the form, and Enter through AcceptButton
			// performs the same click, so both paths save.
			btnOK.Click += new EventHandler( this.btnOK_Click );
			Button btnCancel = new Button();
			btnCancel.Text = "Cancel";
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.SetBounds( 380, 190, 75, 25 );
			this.Controls.AddRange( new Control[] { btnOK, btnCancel } );
			this.AcceptButton = btnOK;
			this.CancelButton = btnCancel;
			this.ClientSize = new Size( 465, 225 );
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Settings";
		}

		private void AddRow( string label, Control control, int top )
		{
			Label lbl = new Label();
			lbl.Text = label;
			lbl.SetBounds( 10, top + 3, 148, 20 );
			control.SetBounds( 160, top, 295, 22 );
			this.Controls.AddRange( new Control[] { lbl, control } );
		}

		private void btnOK_Click( object sender, EventArgs e )
		{
			RegistrySettings.AutoClear = (int)this.numAutoClear.Value;
			RegistrySettings.AutoClearSize = (int)this.numAutoClearSize.Value;
			// Directory text is stored exactly as typed, without trimming.
			LogMonitor.NSLogDirectory = this.txtLogDirectory.Text;
			LogMonitor.NSAgentLogDirectory = this.txtAgentLogDirectory.Text;
			// Starts from None, so unchecking every box stores None.
			LogOptions options = LogOptions.None;
			for( int c = 0; c < Severities.Length; c++ )
			{
				if( this.chkSeverities[c].Checked )
				{
					options |= Severities[c];
				}
			}
			LogMonitor.NSLogOptions = options;
		}
	}
}
