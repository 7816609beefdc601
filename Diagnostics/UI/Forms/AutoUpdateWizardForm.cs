/*
 * A dialog that lists the available updates. If it was built without a list, it fetches one from
 * UpdateService when it loads. It then fills the list view, selects the newest version and enables
 * Install. Install downloads the selected update and starts its installation; only if that returns
 * normally does RestartRequired become true and the dialog close with OK, otherwise the error
 * appears in the status label and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.AutoUpdate;

namespace Brareza.Diagnostics.UI.Forms
{
	/// <summary>
	/// Shows the updates found for a product. Built without a list, it asks the update service
	/// itself when it opens. Install downloads and starts the selected update (the newest at first);
	/// RestartRequired then tells the caller to exit so that the update can install.
	/// </summary>
	public class AutoUpdateWizardForm : Form
	{
		private string product;
		private Version version;
		private UpdateDescriptor[] updates;
		private bool restartRequired;
		private Label lblStatus;
		private ListView lvUpdates;
		private Button btnInstall;
		private Button btnClose;

		public AutoUpdateWizardForm( string product, Version version ) : this( product, version, null )
		{
		}

		public AutoUpdateWizardForm( string product, Version version, UpdateDescriptor[] updates )
		{
			this.product = product;
			this.version = version;
			this.updates = updates;
			InitializeComponent();
		}

		public bool RestartRequired
		{
			get { return this.restartRequired; }
		}

		private void InitializeComponent()
		{
			this.lblStatus = new Label();
			this.lvUpdates = new ListView();
			this.btnInstall = new Button();
			this.btnClose = new Button();

			this.lblStatus.Location = new Point( 12, 12 );
			this.lblStatus.Size = new Size( 456, 36 );

			this.lvUpdates.Location = new Point( 12, 52 );
			this.lvUpdates.Size = new Size( 456, 180 );
			this.lvUpdates.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.lvUpdates.View = View.Details;
			this.lvUpdates.FullRowSelect = true;
			this.lvUpdates.Columns.Add( "Version", 90, HorizontalAlignment.Left );
			this.lvUpdates.Columns.Add( "Description", 240, HorizontalAlignment.Left );
			this.lvUpdates.Columns.Add( "Download", 120, HorizontalAlignment.Left );

			this.btnInstall.Text = "Install";
			this.btnInstall.Location = new Point( 312, 240 );
			this.btnInstall.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnInstall.Enabled = false;
			this.btnInstall.Click += new EventHandler( this.btnInstall_Click );

			this.btnClose.Text = "Close";
			this.btnClose.Location = new Point( 393, 240 );
			this.btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.btnClose.DialogResult = DialogResult.OK;

			this.ClientSize = new Size( 480, 275 );
			this.Controls.AddRange( new Control[] { this.lblStatus, this.lvUpdates, this.btnInstall, this.btnClose } );
			this.AcceptButton = this.btnClose;
			this.CancelButton = this.btnClose;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Update Wizard";
		}

		protected override void OnLoad( EventArgs e )
		{
			base.OnLoad( e );

			if( this.updates == null )
			{
				this.updates = new UpdateService().GetUpdates( this.product, this.version );
			}

			ListViewItem newest = null;
			foreach( UpdateDescriptor update in this.updates )
			{
				ListViewItem item = new ListViewItem( update.Version.ToString() );
				item.SubItems.Add( update.Description );
				item.SubItems.Add( update.Url );
				item.Tag = update;
				this.lvUpdates.Items.Add( item );
				// The newest update is chosen by Version comparison, and among equal versions the
				// first one listed is kept. Install is enabled only when at least one update was
				// listed.
				if( newest == null || update.Version > ( (UpdateDescriptor)newest.Tag ).Version )
				{
					newest = item;
				}
			}
			if( newest != null )
			{
				newest.Selected = true;
				this.btnInstall.Enabled = true;
			}

			this.lblStatus.Text = this.updates.Length == 0
				? "No updates are available for " + this.product + " " + this.version + "."
				: this.updates.Length + " update(s) are available for " + this.product + " " + this.version + ".";
		}

		private void btnInstall_Click( object sender, EventArgs e )
		{
			if( this.lvUpdates.SelectedItems.Count == 0 )
			{
				return;
			}
			UpdateDescriptor update = (UpdateDescriptor)this.lvUpdates.SelectedItems[0].Tag;
			try
			{
				this.lblStatus.Text = "Downloading " + update.Product + " " + update.Version + "...";
				// Refresh paints the status now, because the download below blocks the UI thread
				// until it returns.
				this.lblStatus.Refresh();
				UpdateService service = new UpdateService();
				service.InstallUpdate( service.RetrieveUpdate( update, null ) );
				// Set only after InstallUpdate returned without an exception.
				this.restartRequired = true;
				this.DialogResult = DialogResult.OK;
				Close();
			}
			catch( Exception ex )
			{
				this.lblStatus.Text = "The update could not be installed: " + ex.Message;
			}
		}
	}
}
