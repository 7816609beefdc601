using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Profiling.UI.Controls.ImportWizard;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Import wizard: welcome, options (file, fast import) and finish pages, which imports the file
	/// through ProfilerModule.ImportBuffer with progress.
	/// </summary>
	public class ImportWizardForm : WizardBaseForm
	{
		public ImportWizardForm(ProfilerService codeService, ProfilerService sqlService, ProfilerService gcService)
		{
			this.AutoScaleBaseSize = new Size(5, 14);
			this.ClientSize = new Size(497, 360);
			this.Name = "ImportWizardForm";
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Profiler Wizard";

			// The pages read the services under these keys.
			SetWizardData("CodeService", codeService);
			SetWizardData("SqlService", sqlService);
			SetWizardData("GCService", gcService);

			AddWizardPage(new WelcomePage());
			AddWizardPage(new BasicOptionsPage());
			AddWizardPage(new FinishPage());
		}
	}
}
