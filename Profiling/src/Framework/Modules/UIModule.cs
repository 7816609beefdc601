/*
 * Hosts the profiler's main window and routes work to it. Setting MainForm turns the interface on
 * or off. Attaching a form rebuilds the code, SQL and GC data-store transforms from the
 * ProfilerModule's current stores. Later store and filter notifications update those transforms,
 * and the SQL grid is refreshed only when a filter value really changed. The Invoke, BeginInvoke
 * and EndInvoke wrappers, dialogs, reports and the service-restart check all use the form as their
 * owner or marshalling target. Most of these throw or do nothing while no form is attached.
 */
using Brareza.Diagnostics.UI.Forms;
using Brareza.Profiling.UI.Forms;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using System.Reflection;
using Brareza.Diagnostics.Support;
using Brareza.Profiling.Support;


namespace Brareza.Profiling.Framework.Modules
{
	public class UIModule
	{
		public UIModule()
		{
		}

		public const string ModuleName = "UI";

		private MainForm mainForm;

		/// <summary>
		/// Gets or sets the main form.
		/// </summary>
		/// <value>The main form.</value>
		public MainForm MainForm {
			get {
				return this.mainForm;
			}

			// Deregistering first always clears interfaceActive. So any non-null value is treated
			// as a fresh activation and rebuilds the transforms, even when it replaces another
			// form.
			set {
				this.DeregisterMainForm (this.mainForm);
				this.mainForm = value;
				this.RegisterMainForm (this.mainForm);
			}
		}

		private bool interfaceActive;
		public bool InterfaceActive {
			get {
				return this.interfaceActive;
			}
		}

		/// <summary>
		/// Rebuilds the transforms only on an inactive-to-active change. The
		/// Notify*DataStoreChanged calls return early unless interfaceActive is true, so it must be
		/// set before they run.
		/// </summary>
		protected virtual void RegisterMainForm (MainForm mainForm)
		{
			bool active = (mainForm != null);
			bool shouldUpdate = (active && (this.interfaceActive==false));

			this.interfaceActive = active;

			if (shouldUpdate)
			{
				ProfilerModule profilerModule = ProfilerApplication.CurrentApplication.ProfilerModule;

				this.NotifyCodeDataStoreChanged (profilerModule.CodeStore);
				this.NotifySqlDataStoreChanged (profilerModule.SqlStore);
				this.NotifyGCDataStoreChanged (profilerModule.GCStore);
			}
		}

		protected virtual void DeregisterMainForm (MainForm mainForm)
		{
			this.interfaceActive = false;
		}

		public virtual string FormatStackTraceRtf(string stackTrace)
		{
			StringBuilder sb = new StringBuilder("{\\rtf1\\ansi\\deff0{\\fonttbl{\\f0\\fnil\\fcharset0 Courier New;}}\r\n" +
				@"\viewkind4\uc1\pard\lang3081\f0\fs17 ");

			string[] stackTraceLines = stackTrace.Split('\n');
			bool first = true;

			for(int i=0; i<stackTraceLines.Length; ++i)
			{
				string line = stackTraceLines[i];
				if(line.StartsWith("--"))
					first = false;

				if(first)
				{
					line = line.Trim();
					int colonI = line.LastIndexOf(':');
					if(colonI >= 0)
					{
						string linePrefix = line.Substring(0, colonI);
						string line2 = line.Substring(colonI+1);

						sb.Append(@"{\pard ");
						sb.Append(RtfEscape(linePrefix));
						sb.Append(@":");

						sb.Append(@"{\b ");
						sb.Append(RtfEscape(line2));
						sb.Append(@"\b0}");

						sb.Append(@"\par}");
					}
					else
					{
						sb.Append(@"{\pard ");
						sb.Append(RtfEscape(line));
						sb.Append(@"\par}");
					}
				}
				else
				{
					sb.Append(@"{\pard ");
					sb.Append(RtfEscape(line));
					sb.Append(@"\par}");
				}
			}

			sb.Append(@"\par");
			// The document ends with a closing brace followed by a NUL character.
			sb.Append("\r\n}\r\n\0");

			return sb.ToString();
		}

		/// <summary>
		/// Prefixes '{', '}' and '\' with a backslash so that text cannot open or close RTF groups
		/// or start control words. Every other character is copied unchanged, and an empty input
		/// gives an empty result.
		/// </summary>
		private string RtfEscape(string s)
		{
			StringBuilder sb = new StringBuilder();
			for(int i=0; i<s.Length; ++i)
			{
				char ch = s[i];
				switch(ch)
				{
					case '{':
					case '}':
					case '\\':
						sb.Append('\\');
						sb.Append(ch);
						break;

					default:
						sb.Append(ch);
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns false while the form's handle does not exist yet, even on a foreign thread.
		/// Throws when no form is attached.
		/// </summary>
		public bool InvokeRequired {
			get {
				if (this.mainForm == null)
					throw new Exception("User interface is not active.");

				return (this.mainForm.IsHandleCreated && this.mainForm.InvokeRequired);
			}
		}

		public IAsyncResult BeginInvoke (Delegate d, params object [] parameters)
		{
			if (this.mainForm == null)
				throw new Exception("User interface is not active.");

			// A null or empty argument array selects the form's parameterless overload.
			if (parameters == null || parameters.Length == 0)
				return this.mainForm.BeginInvoke (d);
			else
				return this.mainForm.BeginInvoke (d, parameters);
		}

		public object EndInvoke (IAsyncResult asyncResult)
		{
			if (this.mainForm == null)
				throw new Exception("User interface is not active.");

			return this.mainForm.EndInvoke (asyncResult);
		}


		public object Invoke (Delegate d, params object [] parameters)
		{
			if (this.mainForm == null)
				throw new Exception("User interface is not active.");

			if (parameters == null || parameters.Length == 0)
				return this.mainForm.Invoke (d);
			else
				return this.mainForm.Invoke (d, parameters);
		}

		/// <summary>
		/// Stores the new console so that DebugConsole can return it. The Closed handler clears the
		/// field again, and typed commands are forwarded to ProfilerModule.ExecuteDebugCommand.
		/// </summary>
		public virtual DebugConsole CreateDebugConsole()
		{
			this.debugConsole = DebugConsole.CreateAsync(new DebugConsoleCommandHandler(ExecuteDebugCommand), true);
			this.debugConsole.Closed += new EventHandler(this.DebugConsoleClosed);
			return this.debugConsole;
		}

		public DebugConsole DebugConsole
		{
			get { return this.debugConsole; }
		}

		private DebugConsole debugConsole;
		private void DebugConsoleClosed(object sender, EventArgs e)
		{
			this.debugConsole = null;
		}

		private void ExecuteDebugCommand(string command)
		{
			ProfilerApplication.CurrentApplication.ProfilerModule.ExecuteDebugCommand(command);
		}

		/// <summary>
		/// Invokes the RunReportForm for reports specified on the command line.
		/// </summary>
		public virtual void RunStartupReports()
		{
			ProfilerApplication app = ProfilerApplication.CurrentApplication;
			ReportsModule reportsModule = app.ReportsModule;
			ProfilerModule profilerModule = app.ProfilerModule;

			// Output files are paired with report names by position.
			string[] reportsToRun = app.CommandLine.ReportsToRun;
			string[] reportOutputFiles = app.CommandLine.ReportOutputFiles;

			if(reportsToRun != null)
			{
				System.Data.IDbConnection cloDb, aeStateDb, jobLogDb;
				// One set of connections is fetched and shared by every report in the batch.
				profilerModule.GetConnections(out cloDb, out aeStateDb, out jobLogDb);

				int iAutoSavePath = 0;

				foreach(string reportName in reportsToRun)
				{
					Brareza.Profiling.Reporting.IReport loadedReport = reportsModule.GetReport(reportName);
					if(loadedReport == null)
					{
						System.Diagnostics.Trace.WriteLine("Unrecognized report: "+reportName);
						// Skipping here also skips the iAutoSavePath increment, so an unknown
						// report consumes no output file. For names [A, X, B] with X unknown and
						// files [a, b], A saves to a and B saves to b.
						continue;
					}

					System.Collections.Hashtable parameters = new System.Collections.Hashtable();
					parameters["BatchMode"] = "BatchMode";
					parameters["AutoSave"] = true;
					// A missing or null entry leaves AutoSavePath unset, while AutoSave stays
					// true.
					if(reportOutputFiles != null && iAutoSavePath < reportOutputFiles.Length && reportOutputFiles[iAutoSavePath] != null)
						parameters["AutoSavePath"] = reportOutputFiles[iAutoSavePath];

					RunReportForm.RunReport(mainForm, reportsModule.Repository,
						loadedReport, cloDb, aeStateDb, jobLogDb, parameters);

					iAutoSavePath++;
				}
			}
		}

		/// <summary>
		/// Generates and runs the specified report.
		/// </summary>
		/// <param name="reportName"></param>
		public virtual void RunReport(string reportName)
		{
			ProfilerApplication app = ProfilerApplication.CurrentApplication;
			ReportsModule reportsModule = app.ReportsModule;

			Brareza.Profiling.Reporting.IReport loadedReport = reportsModule.GetReport(reportName);
			if(loadedReport == null)
			{
				System.Diagnostics.Trace.WriteLine("Unrecognized report: "+reportName);
				return;
			}

			this.RunReport(loadedReport);
		}

		/// <summary>
		/// Runs a single report with only the BatchMode flag set, without AutoSave.
		/// </summary>
		public virtual void RunReport(Brareza.Profiling.Reporting.IReport report)
		{
			ProfilerApplication app = ProfilerApplication.CurrentApplication;
			ReportsModule reportsModule = app.ReportsModule;
			ProfilerModule profilerModule = app.ProfilerModule;

			System.Data.IDbConnection cloDb, aeStateDb, jobLogDb;
			profilerModule.GetConnections(out cloDb, out aeStateDb, out jobLogDb);

			System.Collections.Hashtable parameters = new System.Collections.Hashtable();
			parameters["BatchMode"] = "BatchMode";

			RunReportForm.RunReport(mainForm, reportsModule.Repository,
				report, cloDb, aeStateDb, jobLogDb, parameters);
		}

		/// <summary>
		/// Checks whether the local NS services must be restarted before proceeding
		/// with Profiler.  The user is given the option to restart the services.
		/// </summary>
		public virtual void CheckForNSRestart()
		{
			// The check runs only when the recorded PendingRestart value differs from this
			// assembly's version, or when the mode is Always. Writing versionString to
			// PendingRestart marks the check as settled, so that later start-ups skip it.
			CloUIControlType restartMode = ProfilerApplication.CurrentApplication.CommandLine.ServiceRestartMode;

			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			string versionString = version.ToString();

			if(RegistrySettings.PendingRestart != versionString || restartMode == CloUIControlType.Always)
			{
				string nsInstallationPath;
				try
				{
					nsInstallationPath = ConfigurationSupport.GetInstallationPath();
				}
				catch
				{
					nsInstallationPath = null; // can't query, perhaps it is not installed locally
				}

				// With no installation path, the version is recorded anyway, so the check is not
				// repeated.
				if(nsInstallationPath == null || nsInstallationPath.Length == 0)
				{
					RegistrySettings.PendingRestart = versionString;
					return; // not running locally, or path not found
				}

				try
				{
					// A restart is avoided only if exactly one AeXSvc process has
					// Brareza.Profiling.dll loaded with a file version equal to this assembly's
					// version. Any exception while inspecting the processes falls through to the
					// restart logic.
					Process[] aeXsvcs = Process.GetProcessesByName("AeXSvc");
					if(aeXsvcs.Length == 1)
					{
						Process aexSvc = aeXsvcs[0];
						foreach(ProcessModule aeXsvcModule in aexSvc.Modules)
						{
							if(aeXsvcModule.ModuleName == "Brareza.Profiling.dll")
							{
								if(aeXsvcModule.FileVersionInfo.FileVersion == versionString)
								{
									RegistrySettings.PendingRestart = versionString;
									return; // these match, no reason to restart
								}
							}
						}
					}
				}
				catch
				{
				}

				// The services need an update.

				bool autoRestart;
				bool restartMessage;
				int attemptsRemaining = 3;
				// Always and Yes restart without asking and retry failures automatically. No does
				// nothing and leaves PendingRestart unchanged, so the check repeats on the next
				// run. Any other mode asks the user.
				if(restartMode == CloUIControlType.Always || restartMode == CloUIControlType.Yes)
				{
					autoRestart = true;
					restartMessage = true;
				}
				else if(restartMode == CloUIControlType.No)
				{
					autoRestart = false;
					restartMessage = false;
				}
				else
				{
					autoRestart = false;

					DialogResult answer = MessageBox.Show(mainForm,
						"The local NS services and IIS must be restarted in order for Profiler to "+
						"function correctly. Would you like to do this now?",
						"Restart Services",
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning);

					restartMessage = (answer == DialogResult.Yes);
				}

				if(restartMessage)
				{
					// The final break leaves the loop after a successful restart. The catch block
					// uses continue to retry.
					for(;;)
					{
						try
						{
							WaitForm.Invoke("Restarting services...", mainForm, new ServiceSupportDelegate(Brareza.Profiling.Support.ServiceSupport.RestartServices));
							RegistrySettings.PendingRestart = versionString;
						}
						catch(Exception e)
						{
							System.Diagnostics.Trace.WriteLine("Failed to restart services: "+e.Message);

							if(autoRestart)
							{
								// Automatic mode allows three attempts in total. The counter drops
								// to 2 and then 1, and the third failure reaches 0 and gives up
								// without recording the version.
								if(--attemptsRemaining <= 0)
									break;

								System.Diagnostics.Trace.WriteLine("Attempts remaining: "+attemptsRemaining);
								continue;
							}
							else
							{
								DialogResult answer = MessageBox.Show(
									mainForm,
									"An error occurred while restarting the local services.",
									"Restart Services",
									MessageBoxButtons.AbortRetryIgnore,
									MessageBoxIcon.Stop);

								// Retry loops again. Abort gives up without recording the version,
								// so the prompt returns on the next start. Ignore records the
								// version as though the restart had succeeded.
								if(answer == DialogResult.Retry)
									continue;
								else if(answer == DialogResult.Abort)
									break;
								else
								{
									RegistrySettings.PendingRestart = versionString;
									break; // ignore
								}
							}
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Shows the configuration wizard, which prompts the user to specify
		/// how to connect to various Brareza databases.
		/// </summary>
		public virtual void ShowConfigurationWizard(bool isStartup)
		{
			ShowConfigurationWizard(isStartup, true);
		}

		/// <summary>
		/// When waiting, the wizard is shown modally, marshalled through Invoke if the caller is on
		/// another thread. Otherwise it is queued with BeginInvoke and this method returns at once.
		/// Both paths throw if no form is attached.
		/// </summary>
		public virtual void ShowConfigurationWizard(bool isStartup, bool waitForWizard)
		{
			ConfigurationWizardForm wiz = new ConfigurationWizardForm();
			wiz.SetWizardData("IsStartup", isStartup);
			
			if(waitForWizard == true)
			{
				if(InvokeRequired)
				{
					ShowDialogDelegate showDialogDelegate = new ShowDialogDelegate(wiz.ShowDialog);
					Invoke(showDialogDelegate, mainForm);
				}
				else
				{
					wiz.ShowDialog(mainForm);
				}
			}
			else
			{
				ShowDialogDelegate showDialogDelegate = new ShowDialogDelegate(wiz.ShowDialog);
				BeginInvoke(showDialogDelegate, mainForm);
			}
		}

		/// <summary>
		/// Shows the import wizard, which prompts the user to select a .prfbuffer file.
		/// </summary>
		public virtual void ShowImportBufferWizard()
		{
			ImportWizardForm wiz = new ImportWizardForm(
				CodeProfilerService.PublishedService,
				SqlProfilerService.PublishedService,
				GCProfilerService.PublishedService);
			wiz.ShowDialog(mainForm);
		}

		/// <summary>
		/// Shows the export wizard, which prompts the user for a new location.
		/// </summary>
		public virtual void ShowExportBufferWizard ()
		{
			ExportWizardForm wiz = new ExportWizardForm (
				CodeProfilerService.PublishedService.DataStore,
				SqlProfilerService.PublishedService.DataStore,
				GCProfilerService.PublishedService.DataStore);
			wiz.ShowDialog (mainForm);
		}

		public virtual void NotifyCodeFiltersChanged ()
		{
			this.ApplyCodeFilters ();
		}

		public virtual void NotifySqlFiltersChanged()
		{
			this.ApplySqlFilters();
		}

		public virtual void NotifyGCFiltersChanged()
		{
			this.ApplyGCFilters();
		}

		public virtual void NotifyPerformanceCountersChanged()
		{
		}

		/// <summary>
		/// Copies the active project's five SQL trace filter settings into sqlTransform. The grid
		/// is redrawn only if at least one setting changed. Nothing happens without a project or
		/// before a form has created the transform.
		/// </summary>
		private void ApplySqlFilters ()
		{
			Project project = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;
			if (project != null && this.sqlTransform != null)
			{
				bool grdRefreshNeeded = false;

				if (sqlTransform.ApplyTransform != project.SqlTraceApplyFilters)
				{
					sqlTransform.ApplyTransform = project.SqlTraceApplyFilters;
					grdRefreshNeeded = true;
				}

				if (sqlTransform.SubstringFilter != project.SqlTraceSubstringFilter)
				{
					sqlTransform.SubstringFilter = project.SqlTraceSubstringFilter;
					grdRefreshNeeded = true;
				}

				if (sqlTransform.DurationFilter != project.SqlTraceDurationFilter)
				{
					sqlTransform.DurationFilter = project.SqlTraceDurationFilter;
					grdRefreshNeeded = true;
				}

				if (sqlTransform.NestedSqlFilter != project.SqlTraceNestedSqlFilter)
				{
					sqlTransform.NestedSqlFilter = project.SqlTraceNestedSqlFilter;
					grdRefreshNeeded = true;
				}


				if (sqlTransform.CaptureOnlyErrors != project.SqlTraceCaptureOnlyErrors)
				{
					sqlTransform.CaptureOnlyErrors = project.SqlTraceCaptureOnlyErrors;
					grdRefreshNeeded = true;
				}

				if (grdRefreshNeeded && this.mainForm != null) 
					this.mainForm.UpdateSqlGrid ();
			}
		}

		private void ApplyCodeFilters () 
		{
		}

		private void ApplyGCFilters()
		{
		}

		/// <summary>
		/// Store changes that arrive while no form is attached are dropped. RegisterMainForm
		/// rebuilds the transforms from the current stores when a form is attached.
		/// </summary>
		public virtual void NotifySqlDataStoreChanged(SqlProfilerDataStore newDataStore)
		{
			if (!this.interfaceActive)
				return;

			this.sqlTransform = new Brareza.Profiling.SQLProfiling.BasicDataStoreTransform(newDataStore);
		}

		public virtual void NotifyCodeDataStoreChanged(CodeProfilerDataStore newDataStore)
		{
			if (!this.interfaceActive)
				return;

			this.codeTransform = new TopLevelDataStoreTransform(newDataStore);
		}

		public virtual void NotifyGCDataStoreChanged(GCProfilerDataStore newDataStore)
		{
			if (!this.interfaceActive)
				return;

			this.gcTransform = new Brareza.Profiling.GCProfiling.BasicDataStoreTransform(newDataStore);
		}

		private TopLevelDataStoreTransform codeTransform;

		private Brareza.Profiling.SQLProfiling.BasicDataStoreTransform sqlTransform;

		private Brareza.Profiling.GCProfiling.BasicDataStoreTransform gcTransform;

		public TopLevelDataStoreTransform CodeTransform 
		{
			get { return this.codeTransform; }
		}

		public Brareza.Profiling.SQLProfiling.BasicDataStoreTransform SqlTransform
		{
			get { return this.sqlTransform; }
		}

		public Brareza.Profiling.GCProfiling.BasicDataStoreTransform GCTransform
		{
			get { return this.gcTransform; }
		}

		/// <summary>
		/// Matches Form.ShowDialog(IWin32Window), so a wizard's ShowDialog can be passed through
		/// Invoke or BeginInvoke.
		/// </summary>
		private delegate DialogResult ShowDialogDelegate(IWin32Window parent);
	}
}
