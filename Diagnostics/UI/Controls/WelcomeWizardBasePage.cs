using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// A wizard's opening page: a picture down its left side in place of the top banner.
	/// </summary>
	public class WelcomeWizardBasePage : StandardWizardBasePage
	{
		private Panel sideBar;

		public WelcomeWizardBasePage()
		{
			topBar.Visible = false;
			sideBar = new Panel();
			sideBar.Dock = DockStyle.Left;
			sideBar.Width = 168;
			sideBar.BackColor = Color.Black;
			sideBar.BackgroundImageLayout = ImageLayout.None;
			Controls.Add( sideBar );
			BackColor = SystemColors.Window;
		}

		public Image SideBarImage
		{
			get { return sideBar.BackgroundImage; }
			set { sideBar.BackgroundImage = value; }
		}
	}
}
