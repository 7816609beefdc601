using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.UI.Forms;

namespace Brareza.Profiling.UI.Controls.ConfigurationWizard
{
	/// <summary>
	/// Shows the choices of the other pages and applies them on Finish, as the console applies the
	/// same options: the trace type and filters go to the active project and the SQL service, the
	/// start-up choice to the registry, and profiling of the chosen kinds starts at once or at the
	/// start time, and stops after the duration.
	/// </summary>
	public class FinishPage : StandardWizardBasePage
	{
		private Label label1;
		private TextBox summaryText;
		private Label label2;

		// The scheduled start and stop; a later Finish replaces them.
		private static System.Threading.Timer startTimer;
		private static System.Threading.Timer stopTimer;

		public FinishPage()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.label1 = new Label();
			this.summaryText = new TextBox();
			this.label2 = new Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
			this.label1.Location = new Point(16, 72);
			this.label1.Name = "label1";
			this.label1.Size = new Size(464, 23);
			this.label1.Text = "Summary";
			this.label1.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// summaryText
			// 
			this.summaryText.BackColor = SystemColors.Control;
			this.summaryText.BorderStyle = BorderStyle.None;
			this.summaryText.Location = new Point(16, 104);
			this.summaryText.Multiline = true;
			this.summaryText.Name = "summaryText";
			this.summaryText.ReadOnly = true;
			this.summaryText.Size = new Size(464, 168);
			this.summaryText.TabStop = false;
			// 
			// label2
			// 
			this.label2.Location = new Point(8, 280);
			this.label2.Name = "label2";
			this.label2.Size = new Size(472, 23);
			this.label2.Text = "To apply these settings, click Finish.";
			this.label2.TextAlign = ContentAlignment.BottomRight;
			// 
			// FinishPage
			// 
			this.Controls.AddRange(new Control[] { this.label1, this.summaryText, this.label2 });
			this.Name = "FinishPage";
			this.TopBarBackColor = Color.Black;
			this.ResumeLayout(false);
		}

		protected override void OnPageActive()
		{
			base.OnPageActive();

			string traceType = Wizard.GetWizardDataString("TraceType", "Partial");
			double sqlDuration = (double)(Wizard.GetWizardData("SqlDurationFilter") ?? -1.0);
			double codeDuration = (double)(Wizard.GetWizardData("CodeDurationFilter") ?? -1.0);
			DateTime startTime = (DateTime)(Wizard.GetWizardData("StartTime") ?? DateTime.MinValue);
			TimeSpan duration = (TimeSpan)(Wizard.GetWizardData("Duration") ?? TimeSpan.MinValue);

			StringBuilder text = new StringBuilder();
			text.AppendFormat("Trace type: {0}{1}.\r\n", traceType, Wizard.GetWizardDataBoolean("TraceGC", false) ? ", with group communication messages" : String.Empty);
			text.AppendFormat("Minimum SQL query duration: {0}.\r\n", sqlDuration < 0 ? "none" : sqlDuration + " ms");
			text.AppendFormat("Minimum code block duration: {0}.\r\n", codeDuration < 0 ? "none" : codeDuration + " ms");
			text.AppendFormat("Only SQL queries inside code blocks: {0}.\r\n", Wizard.GetWizardDataBoolean("NestedSqlFilter", false) ? "yes" : "no");
			if (!Wizard.GetWizardDataBoolean("StartProfiling", true))
				text.Append("Profiling does not start now.\r\n");
			else
				text.AppendFormat("Profiling starts {0}{1}.\r\n", startTime == DateTime.MinValue ? "at once" : "at " + startTime,
					duration == TimeSpan.MinValue ? String.Empty : " and stops after " + duration);
			summaryText.Text = text.ToString();
		}

		/// <summary>
		/// Finish: applies the choices.
		/// </summary>
		protected override bool OnNextPage()
		{
			string traceType = Wizard.GetWizardDataString("TraceType", "Partial");
			bool code = traceType != "Sql";
			bool sql = traceType != "Code";
			bool gc = Wizard.GetWizardDataBoolean("TraceGC", false);

			ProfilerModule module = ProfilerApplication.CurrentApplication.ProfilerModule;
			Project project = module.ActiveProject;
			if (project != null)
			{
				project.SqlTraceDurationFilter = (double)(Wizard.GetWizardData("SqlDurationFilter") ?? -1.0);
				project.CodeTraceDurationFilter = (double)(Wizard.GetWizardData("CodeDurationFilter") ?? -1.0);
				project.SqlTraceNestedSqlFilter = Wizard.GetWizardDataBoolean("NestedSqlFilter", false);
				// PartialErrors keeps only the statements that failed.
				project.SqlTraceCaptureOnlyErrors = traceType == "PartialErrors";
				module.NotifySqlFiltersChanged();
				module.NotifyCodeFiltersChanged();
			}

			// Partial keeps the database timings of the code blocks and discards the SQL data.
			if (SqlProfilerService.PublishedService != null)
				SqlProfilerService.PublishedService.DiscardData = traceType == "Partial";

			RegistrySettings.ShowWizardOnStartup = Wizard.GetWizardDataBoolean("ShowWizardOnStartup", RegistrySettings.ShowWizardOnStartup);

			DateTime startTime = (DateTime)(Wizard.GetWizardData("StartTime") ?? DateTime.MinValue);
			TimeSpan duration = (TimeSpan)(Wizard.GetWizardData("Duration") ?? TimeSpan.MinValue);
			TimeSpan delay = startTime == DateTime.MinValue || startTime < DateTime.Now ? TimeSpan.Zero : startTime - DateTime.Now;
			Schedule(module, Wizard.GetWizardDataBoolean("StartProfiling", true), sql, code, gc, delay, duration);

			return base.OnNextPage();
		}

		/// <summary>
		/// Replaces the scheduled start and stop; with start false, only cancels them.
		/// </summary>
		private static void Schedule(ProfilerModule module, bool start, bool sql, bool code, bool gc, TimeSpan delay, TimeSpan duration)
		{
			lock (typeof(FinishPage))
			{
				if (startTimer != null)
					startTimer.Dispose();
				if (stopTimer != null)
					stopTimer.Dispose();
				startTimer = null;
				stopTimer = null;
				if (!start)
					return;

				startTimer = new System.Threading.Timer(delegate(object state)
				{
					// Only the chosen kinds run.
					Switch(module, true, sql, code, gc);
					if (duration != TimeSpan.MinValue)
					{
						lock (typeof(FinishPage))
						{
							stopTimer = new System.Threading.Timer(delegate(object state2) { Switch(module, false, sql, code, gc); }, null, duration, TimeSpan.FromMilliseconds(-1));
						}
					}
				}, null, delay, TimeSpan.FromMilliseconds(-1));
			}
		}

		/// <summary>
		/// Ends profiling and, with begin, starts the chosen kinds; through the main window while it
		/// is up, so that it shows the state as after its own menu.
		/// </summary>
		private static void Switch(ProfilerModule module, bool begin, bool sql, bool code, bool gc)
		{
			UIModule ui = ProfilerApplication.CurrentApplication.UIModule;
			MainForm window = ui == null ? null : ui.MainForm;
			if (window != null && window.IsHandleCreated)
			{
				window.Invoke(new MethodInvoker(delegate
				{
					window.EndProfiling();
					if (begin)
						window.BeginProfiling(sql, code, gc);
				}));
				return;
			}
			module.EndProfiling(false);
			if (begin)
				module.BeginProfiling(sql, code, gc);
		}
	}
}
