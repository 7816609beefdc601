using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Diagnostics.UI.Controls;

using Brareza.Profiling.UI.Forms;
using Brareza.Profiling.UI.Controls.ExportWizard;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Export wizard showing welcome, basic options and finish pages in the order they are added.
	/// </summary>
	public class ExportWizardForm : WizardBaseForm
	{
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Initializes a new instance of the ExportWizardForm class.
		/// </summary>
		public ExportWizardForm(IProfilerDataStore codeDataStore, IProfilerDataStore sqlDataStore, IProfilerDataStore gcDataStore)
		{
			// Required designer support
			InitializeComponent();

			// The three data stores are passed to the pages as wizard data under these keys, which
			// pages must use to look them up.
			SetWizardData("CodeDataStore", codeDataStore);
			SetWizardData("SqlDataStore", sqlDataStore);
			SetWizardData("GCDataStore", gcDataStore);

			AddWizardPage(new WelcomePage());
			AddWizardPage(new BasicOptionsPage());
			AddWizardPage(new FinishPage());
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ExportWizardForm));
			this.SuspendLayout();
			// 
			// btnNext
			// 
			this.btnNext.Name = "btnNext";
			// 
			// btnCancel
			// 
			this.btnCancel.Name = "btnCancel";
			// 
			// btnBack
			// 
			this.btnBack.Name = "btnBack";
			// 
			// pnlWizard
			// 
			this.pnlWizard.Name = "pnlWizard";
			// 
			// ExportWizardForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(497, 360);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ExportWizardForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Profiler Wizard";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
