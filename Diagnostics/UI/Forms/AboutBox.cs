/*
 * A fixed-size modal dialog showing a product name in bold, a version line and a block of text,
 * closed by its single OK button. It can only be built through the static Show, which disposes it
 * once it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// The Help, About dialog: product name, version and a line of credits.
	/// </summary>
	public class AboutBox : Form
	{
		private AboutBox( string product, string version, string text )
		{
			Label productLabel = new Label();
			productLabel.Font = new Font( Font, FontStyle.Bold );
			productLabel.Location = new Point( 16, 16 );
			productLabel.Size = new Size( 328, 20 );
			productLabel.Text = product;

			Label versionLabel = new Label();
			versionLabel.Location = new Point( 16, 40 );
			versionLabel.Size = new Size( 328, 20 );
			versionLabel.Text = "Version " + version;

			Label textLabel = new Label();
			textLabel.Location = new Point( 16, 68 );
			textLabel.Size = new Size( 328, 48 );
			textLabel.Text = text;

			Button okButton = new Button();
			okButton.DialogResult = DialogResult.OK;
			okButton.Location = new Point( 269, 124 );
			okButton.Size = new Size( 75, 23 );
			okButton.Text = "OK";

			Controls.Add( productLabel );
			Controls.Add( versionLabel );
			Controls.Add( textLabel );
			Controls.Add( okButton );
			// OK is both the accept and the cancel button, so Enter and Esc both close the dialog.
			AcceptButton = okButton;
			CancelButton = okButton;
			ClientSize = new Size( 360, 160 );
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "About " + product;
		}

		/// <summary>
		/// Shows the dialog modally until OK.
		/// </summary>
		public static void Show( string product, string version, string text )
		{
			using( AboutBox box = new AboutBox( product, version, text ) )
			{
				box.ShowDialog();
			}
		}
	}
}
