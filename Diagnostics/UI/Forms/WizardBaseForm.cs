/*
 * Hosts page controls in one panel and shows one page at a time, moved through with Back, Next and
 * Cancel. AddWizardPage appends pages. ShowPage swaps which page is visible, resets the buttons
 * and lets the new page react last. Next asks the current page before moving on and, on the last
 * page, closes the form with OK. A string-keyed table holds the values the pages share.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// A wizard: pages shown one at a time in the order they are added, moved through with Back
	/// and Next (Finish on the last page), and data the pages share under string keys.
	/// </summary>
	public class WizardBaseForm : Form
	{
		protected Button btnBack;
		protected Button btnNext;
		protected Button btnCancel;
		protected Panel pnlWizard;
		private Divider divider;

		private ArrayList pages = new ArrayList();
		/// <summary>
		/// -1 until the first page is added; AddWizardPage and NextClick test for it.
		/// </summary>
		private int current = -1;
		private Hashtable wizardData = new Hashtable();

		public WizardBaseForm()
		{
			btnBack = new Button();
			btnNext = new Button();
			btnCancel = new Button();
			pnlWizard = new Panel();
			divider = new Divider();
			SuspendLayout();

			// The page panel sits on top, the divider just below it and the buttons at the bottom;
			// the anchors keep this arrangement if the form's size changes.
			pnlWizard.Location = new Point( 0, 0 );
			pnlWizard.Size = new Size( 497, 312 );
			pnlWizard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			pnlWizard.TabIndex = 0;

			divider.Location = new Point( 0, 312 );
			divider.Size = new Size( 497, 3 );
			divider.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

			btnBack.Location = new Point( 248, 326 );
			btnBack.Size = new Size( 75, 23 );
			btnBack.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnBack.Text = "< &Back";
			btnBack.TabIndex = 1;
			btnBack.Click += new EventHandler( BackClick );

			btnNext.Location = new Point( 323, 326 );
			btnNext.Size = new Size( 75, 23 );
			btnNext.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnNext.Text = "&Next >";
			btnNext.TabIndex = 2;
			btnNext.Click += new EventHandler( NextClick );

			btnCancel.Location = new Point( 410, 326 );
			btnCancel.Size = new Size( 75, 23 );
			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.Text = "Cancel";
			btnCancel.TabIndex = 3;
			btnCancel.Click += new EventHandler( CancelClick );

			ClientSize = new Size( 497, 360 );
			Controls.Add( pnlWizard );
			Controls.Add( divider );
			Controls.Add( btnBack );
			Controls.Add( btnNext );
			Controls.Add( btnCancel );
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ResumeLayout( false );
		}

		public bool BackButtonEnabled
		{
			get { return btnBack.Enabled; }
			set { btnBack.Enabled = value; }
		}

		public bool NextButtonEnabled
		{
			get { return btnNext.Enabled; }
			set { btnNext.Enabled = value; }
		}

		public bool CancelButtonEnabled
		{
			get { return btnCancel.Enabled; }
			set { btnCancel.Enabled = value; }
		}

		/// <summary>
		/// Adds a page after the others; the first page added is shown at once.
		/// </summary>
		public void AddWizardPage( StandardWizardBasePage page )
		{
			page.Wizard = this;
			page.Dock = DockStyle.Fill;
			page.Visible = false;
			pnlWizard.Controls.Add( page );
			pages.Add( page );
			// The first page added is shown at once. Later ones only refresh the buttons, since
			// the current page may stop being the last: adding a second page turns Finish back
			// into Next >.
			if( current < 0 )
				ShowPage( 0 );
			else
				UpdateButtons();
		}

		public void SetWizardData( string key, object value )
		{
			wizardData[key] = value;
		}

		/// <summary>
		/// The value stored under key, or null.
		/// </summary>
		public object GetWizardData( string key )
		{
			return wizardData[key];
		}

		/// <summary>
		/// Only a stored bool counts; a missing key or a value of another type, such as the string
		/// "true", gives defaultValue.
		/// </summary>
		public bool GetWizardDataBoolean( string key, bool defaultValue )
		{
			object value = wizardData[key];
			return value is bool ? (bool)value : defaultValue;
		}

		public string GetWizardDataString( string key, string defaultValue )
		{
			object value = wizardData[key];
			// Any non-null value goes through ToString, so a stored int 5 comes back as "5".
			return value != null ? value.ToString() : defaultValue;
		}

		private void ShowPage( int index )
		{
			if( current >= 0 )
				( (Control)pages[current] ).Visible = false;
			current = index;
			StandardWizardBasePage page = (StandardWizardBasePage)pages[current];
			page.Visible = true;
			// Next and Cancel are re-enabled on every page change, undoing what the previous page
			// set. OnPageActive runs after UpdateButtons, so the new page can disable them again.
			btnCancel.Enabled = true;
			btnNext.Enabled = true;
			UpdateButtons();
			page.OnPageActive();
		}

		private void UpdateButtons()
		{
			// Recomputed on every page change and on AddWizardPage, so a value set through
			// BackButtonEnabled lasts only until then. Next reads Finish on the last page.
			btnBack.Enabled = current > 0;
			btnNext.Text = current == pages.Count - 1 ? "&Finish" : "&Next >";
		}

		private void NextClick( object sender, EventArgs e )
		{
			// Does nothing when no page has been added, or when the current page's OnNextPage
			// returns false.
			if( current < 0 || !( (StandardWizardBasePage)pages[current] ).OnNextPage() )
				return;
			if( current < pages.Count - 1 )
			{
				ShowPage( current + 1 );
			}
			else
			{
				// On the last page the OK result is set before Close, so ShowDialog returns it.
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void BackClick( object sender, EventArgs e )
		{
			if( current <= 0 )
				return;
			( (StandardWizardBasePage)pages[current] ).OnBackPage();
			ShowPage( current - 1 );
		}

		private void CancelClick( object sender, EventArgs e )
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}
	}
}
