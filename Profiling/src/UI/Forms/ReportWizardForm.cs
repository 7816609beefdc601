/*
 * Hosts a report wizard that stores a report repository and three database connections as named
 * wizard data, then adds the welcome, report selection and report configuration pages in that
 * order. Designer code sets only the size, icon, title and control names.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;

using Brareza.Profiling.Reporting;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Profiling.UI.Controls.ReportWizard;

namespace Brareza.Profiling.UI.Forms
{
	#region Profiler Wizard
	public class ReportWizardForm : WizardBaseForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        public ReportWizardForm(ReportRepository repository, IDbConnection codeConnection, IDbConnection sqlConnection,  IDbConnection gcConnection)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Keys are plain strings, so a misspelled name is not caught at compile time.
            SetWizardData("Repository", repository);
            SetWizardData("CodeConnection", codeConnection);
			SetWizardData("SqlConnection", sqlConnection);
			SetWizardData("GCConnection", gcConnection);

            AddWizardPage(new WelcomePage());
            AddWizardPage(new SelectReportPage());
            AddWizardPage(new ConfigureReportPage());
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Components are disposed only on the explicit Dispose path, because other managed
			// objects must not be touched during finalization.
			if( disposing )
			{
				if(components != null)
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ReportWizardForm));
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
			// ReportWizardForm
			// 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
            this.ClientSize = new System.Drawing.Size(497, 360);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ReportWizardForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Profiler Wizard";
			this.ResumeLayout(false);

		}
		#endregion
	}
	#endregion
}
