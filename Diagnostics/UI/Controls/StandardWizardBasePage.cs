using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// A page of a WizardBaseForm, with a banner across its top. The wizard calls OnPageActive when
	/// the page is shown, OnNextPage on Next (false keeps the page) and OnBackPage on Back.
	/// </summary>
	public class StandardWizardBasePage : UserControl
	{
		internal Panel topBar;
		private WizardBaseForm wizard;

		public StandardWizardBasePage()
		{
			topBar = new Panel();
			topBar.Dock = DockStyle.Top;
			topBar.Height = 64;
			topBar.BackColor = SystemColors.Window;
			topBar.BackgroundImageLayout = ImageLayout.None;
			Controls.Add( topBar );
			Size = new Size( 497, 312 );
		}

		/// <summary>
		/// The wizard the page was added to.
		/// </summary>
		[Browsable( false )]
		public WizardBaseForm Wizard
		{
			get { return wizard; }
			internal set { wizard = value; }
		}

		public Color TopBarBackColor
		{
			get { return topBar.BackColor; }
			set { topBar.BackColor = value; }
		}

		public Image TopBarImage
		{
			get { return topBar.BackgroundImage; }
			set { topBar.BackgroundImage = value; }
		}

		/// <summary>
		/// Called on Next; returning false keeps the wizard on this page.
		/// </summary>
		protected internal virtual bool OnNextPage()
		{
			return true;
		}

		/// <summary>
		/// Called on Back, before the previous page is shown.
		/// </summary>
		protected internal virtual void OnBackPage()
		{
		}

		/// <summary>
		/// Called each time the page is shown, after the wizard has set its buttons.
		/// </summary>
		protected internal virtual void OnPageActive()
		{
		}
	}
}
