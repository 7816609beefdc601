/*
 * Shows the first page of the data-import wizard, built on a base wizard page with a side-bar
 * image loaded from resources. The page has a bold title, a borderless read-only text box with the
 * welcome text, and a prompt to click Next. Derived pages can reuse the same layout with their own
 * title and text.
 */
namespace Brareza.Profiling.UI.Controls.ImportWizard
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	using Brareza.Diagnostics.UI.Controls;

	public class WelcomePage : WelcomeWizardBasePage
	{
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox welcomeText;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public WelcomePage()
		{
			// This call is required by the Windows Form Designer.
			InitializeComponent();
		}

		/// <summary>
		/// The same page with another wizard's title and text.
		/// </summary>
		protected WelcomePage(string title, string text) : this()
		{
			// This runs after this() has called InitializeComponent, so label1 and welcomeText
			// already exist, and their designer text is replaced here.
			this.label1.Text = title;
			this.welcomeText.Text = text;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// components stays null unless the designer adds components to it, which is why it is
			// checked before it is disposed.
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(WelcomePage));
			this.label1 = new System.Windows.Forms.Label();
			this.welcomeText = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(184, 16);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(304, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Brareza Profiler Data Import.";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// welcomeText
			// 
			this.welcomeText.BackColor = System.Drawing.SystemColors.Window;
			this.welcomeText.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.welcomeText.Location = new System.Drawing.Point(184, 56);
			this.welcomeText.Multiline = true;
			this.welcomeText.Name = "welcomeText";
			this.welcomeText.ReadOnly = true;
			this.welcomeText.Size = new System.Drawing.Size(304, 144);
			this.welcomeText.TabIndex = 1;
			this.welcomeText.TabStop = false;
			this.welcomeText.Text = "This wizard will help you import data into Brareza Profiler from a zero-impact dat" +
				"a buffer.";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(184, 280);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(304, 23);
			this.label2.TabIndex = 2;
			this.label2.Text = "To continue, click Next.";
			this.label2.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			// 
			// WelcomePage
			// 
			this.Controls.Add(this.label1);
			this.Controls.Add(this.welcomeText);
			this.Controls.Add(this.label2);
			this.Name = "WelcomePage";
			this.SideBarImage = ((System.Drawing.Image)(resources.GetObject("$this.SideBarImage")));
			this.Controls.SetChildIndex(this.label2, 0);
			this.Controls.SetChildIndex(this.welcomeText, 0);
			this.Controls.SetChildIndex(this.label1, 0);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// The three navigation overrides only forward to the base page, so paging behaves exactly
		/// as the base class defines.
		/// </summary>
		protected override bool OnNextPage()
		{
			return base.OnNextPage ();
		}

		protected override void OnBackPage()
		{
			base.OnBackPage ();
		}

		protected override void OnPageActive()
		{
			base.OnPageActive ();
		}
	}
}
