/*
 * Runs the profiler: it checks the caller's role, parses the command line into the shared
 * ProfilerApplication.CurrentApplication, adds trace listeners and registers the runtime modules
 * that later steps fetch through typed properties. A remote command is sent to another instance
 * and the process then exits. Otherwise the single-instance and update checks run and an optional
 * project loads. Console mode runs a timed trace loop that switches the static enable flags of the
 * code, SQL and GC services, then imports buffers and runs reports. The main form opens when the
 * UI is chosen, and each service is finally disabled and disposed.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Security.Principal;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

using Microsoft.Win32;

using Brareza.Profiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.CodeProfiling.Filters;
using Brareza.Profiling.UI.Forms;
using Brareza.Profiling.Framework.Modules;
using Brareza.Diagnostics.Support;

namespace Brareza.Profiling
{
	/// <summary>
	/// Holds only static members; the private constructor below keeps it from being instantiated.
	/// </summary>
	public class EntryPoint
	{
		private EntryPoint()
		{
		}

		//
		// Determines whether the user is in the administrator role.
		//
		private static bool IsAdminstrator()
		{
			AppDomain myDomain = Thread.GetDomain();
			// The policy is set before Thread.CurrentPrincipal is read, so the cast below gets a
			// WindowsPrincipal for the process account.
			myDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
			WindowsPrincipal myPrincipal = 
				(WindowsPrincipal) Thread.CurrentPrincipal;
			return myPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		//
		// Application entry point.
		//
		[STAThread]
		public static int Main(string[] args)
		{
			// Any exception not handled further in is caught at the end of Main, reported as
			// abnormal termination, and gives exit code 1.
			try
			{
				// The role check comes before argument parsing, so a non-administrator gets the
				// message box even when only help was asked for.
				if (!IsAdminstrator())
				{
					MessageBox.Show(null, "You must be an adminstrator to run Profiler", "Insufficient Privilege", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					return 1;
				}

				// The command line and modules stored on this singleton are read back through its
				// properties everywhere below.
				ProfilerApplication application = ProfilerApplication.CurrentApplication;
				try
				{
					// Any exception from building the options is treated as bad arguments: the
					// message is printed, usage is shown and the exit code is 1.
					application.CommandLine = new ProfilerCommandLineOptions(args);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					Console.WriteLine();
					ShowUsage();

					// Most exits store the code on the application as well as returning it; the
					// remote-command exits further down only return it.
					ProfilerApplication.CurrentApplication.ExitCode = 1;
					return 1;
				}

				if (application.CommandLine.ShowHelp)
				{
					ShowUsage();

					ProfilerApplication.CurrentApplication.ExitCode = 0;
					return 0;
				}

				//
				// Enable file trace output if desired.
				//
				if (application.CommandLine.LogToFile)
				{
					// The name carries a local timestamp down to milliseconds; if that file exists
					// a counter is added, so with "X.log" taken it tries "X [1].log", then "X
					// [2].log", until it finds a free name.
					string logFilebase = "Profiler " + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-fff");
					string logFile = logFilebase + ".log";
					int n = 0;
					while (File.Exists(logFile))
					{
						n++;
						logFile = logFilebase + " [" + n.ToString() + "].log";
					}

					Trace.Listeners.Add(new TextWriterTraceListener(logFile, "FileTraceListener"));

					// With AutoFlush each trace line reaches the file at once, so the log is
					// complete up to an abnormal exit.
					Trace.AutoFlush = true;
				}

				//
				// Enable console output and open console windows if desired.
				//
				if (application.CommandLine.ConsoleMode)
				{
					ConsoleSupport.Title = "Brareza Profiler";
					ConsoleSupport.Visible = true;
					// The name "ConsoleTraceListener" is looked up in the catch block so the crash
					// report is not printed twice.
					Trace.Listeners.Add(new TextWriterTraceListener(Console.Out, "ConsoleTraceListener"));
					Trace.AutoFlush = true;
				}

				//
				// Main.
				//
				application.RegisterRuntimeModule("RemoteControl", new RemoteControlModule());
				// The typed properties used below (RemoteControlModule, AutoUpdateModule,
				// ProfilerModule, ReportsModule) are read only after all modules are registered
				// here.
				application.RegisterRuntimeModule("AutoUpdate", new AutoUpdateModule());
				application.RegisterRuntimeModule("GuidLookup", new GuidLookupModule());
				application.RegisterRuntimeModule("Reports", new ReportsModule());
				application.RegisterRuntimeModule("Reflector", new ReflectorModule());
				application.RegisterRuntimeModule("UI", new UIModule());
				application.RegisterRuntimeModule("Profiler", new ProfilerModule());
				
				// In remote-command mode this process only sends the command to another instance
				// and returns; no profiling or UI happens here.
				if (application.CommandLine.RemoteCommand != CloRemoteCommandType.None)
				{
					RemoteControlModule rmod = application.RemoteControlModule;
						
					bool bSuccess;
					int exitCode;
					switch (application.CommandLine.RemoteCommand)
					{
						case CloRemoteCommandType.Shutdown:
						{
							bSuccess = rmod.Shutdown();
							exitCode = bSuccess ? 0 : 1;
						}
						break;

						case CloRemoteCommandType.Start:
						{
							bSuccess = rmod.Start();
							exitCode = bSuccess ? 0 : 1;
						}
						break;												

						case CloRemoteCommandType.Stop:
						{
							bSuccess = rmod.Stop();
							exitCode = bSuccess ? 0 : 1;
						}
						break;

						case CloRemoteCommandType.Wait:
						{
							bSuccess = rmod.Wait();
							// Wait does not map success to 0/1; the exit code comes from
							// RegistrySettings.LastExitCode.
							exitCode = RegistrySettings.LastExitCode;
							Trace.WriteLine("Last profiler exit code: " + exitCode);
						}
						break;

						case CloRemoteCommandType.ShutdownWait:
						{
							// The result of Shutdown is ignored; success depends only on Wait.
							rmod.Shutdown();
							bSuccess = rmod.Wait();
							exitCode = RegistrySettings.LastExitCode;
							Trace.WriteLine("Last profiler exit code: " + exitCode);
						}
						break;

						default:
						{
							bSuccess = false;
							exitCode = 1;
						}
						break;
					}

					if (bSuccess)
					{
						Trace.WriteLine("Remote command completed successfully.");
						return exitCode;
					}
					else
					{
						Trace.WriteLine("Remote command failed.");
						// A failed command never returns 0: if Wait failed while the stored code
						// was 0 it returns 1, and any nonzero code passes through unchanged.
						return exitCode == 0 ? 1 : exitCode;
					}
				}

				// The instance check runs only when requested. Console mode reports through Trace
				// and waits for Enter unless non-interactive; GUI mode shows a box and ignores any
				// failure to show it.
				if (application.CommandLine.RequireSingleInstance && AlreadyRunning())
				{
					if (application.CommandLine.ConsoleMode)
					{
						Trace.WriteLine("Brareza Profiler is already running on this machine.");
						if (!application.CommandLine.NonInteractive)
						{
							Console.ReadLine();
						}
					}
					else
					{
						try
						{
							MessageBox.Show(null, "Brareza Profiler is already running on this machine.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
						}
						catch {}
					}

					ProfilerApplication.CurrentApplication.ExitCode = 1;
					return 1;
				}

				CloUIControlType autoUpdateMode = application.CommandLine.AutoUpdateMode;
				// The update check needs mode Always or GUI mode, plus
				// RegistrySettings.CheckForUpdates and a mode other than Skip. A console run in a
				// mode other than Always never checks, and a GUI run with Skip doesn't either. A
				// true result ends the run with code 0.
				if (autoUpdateMode == CloUIControlType.Always || !application.CommandLine.ConsoleMode)
				{
					if (RegistrySettings.CheckForUpdates && autoUpdateMode != CloUIControlType.Skip)
					{
						AutoUpdateModule autoUpdateMod = application.AutoUpdateModule;
						if (autoUpdateMod.CheckForUpdates(autoUpdateMode == CloUIControlType.Always, false))
						{
							ProfilerApplication.CurrentApplication.ExitCode = 0;
							return 0;
						}
					}
				}

				bool bLaunchUI = false;
				ProfilerModule mod = application.ProfilerModule;
				// Initialize runs before LoadProject and before ActiveProject is read for
				// performance counters.
				mod.Initialize();

				// A null project file skips loading; a failed load ends the run with code 1.
				if (application.CommandLine.DefaultProjectFile != null && !mod.LoadProject(application.CommandLine.DefaultProjectFile))
				{
					Trace.WriteLine("Failed to load project.");

					ProfilerApplication.CurrentApplication.ExitCode = 1;
					return 1;
				}

				// Headless mode
				if (application.CommandLine.ConsoleMode)
				{
					// After a console run the UI opens only when LaunchUI is set and the run is
					// interactive.
					bLaunchUI = application.CommandLine.LaunchUI && !application.CommandLine.NonInteractive;

					// A negative value means the option was not given; zero or more is applied.
					if (application.CommandLine.DefaultSqlDurationFilter >= 0)
					{
						SqlProfilerService.PublishedService.DurationFilter = application.CommandLine.DefaultSqlDurationFilter;
					}

					if (application.CommandLine.DefaultCodeDurationFilter >= 0)
					{
						IFilter[] filters = CodeProfilerService.PublishedService.Filters;
						// With no code filters a single CategoryCodeFilter is made with empty
						// lists and the duration. Otherwise only the first CategoryCodeFilter
						// found gets the duration; if none is found nothing changes.
						if ((filters == null) || (filters.Length == 0))
						{
							CodeProfilerService.PublishedService.Filters = new IFilter[1] { new CategoryCodeFilter(new string[0], new string[0], false, false, application.CommandLine.DefaultCodeDurationFilter, false) };
						}
						else
						{
							foreach (IFilter filter in filters)
							{
								CategoryCodeFilter filter2 = filter as CategoryCodeFilter;
								if (filter2 != null)
								{
									filter2.DurationFilter = application.CommandLine.DefaultCodeDurationFilter;
									break;
								}
							}
						}
					}

					if (application.CommandLine.DefaultNestedSqlFilter)
					{
						SqlProfilerService.PublishedService.NestedSqlFilter = true;
					}

					string codeBuffer = null;
					string sqlBuffer = null;
					string gcBuffer = null;
					// Each EnableZeroImpact returns a buffer string kept for the import after
					// tracing; a null buffer means no import for that service.
					if (application.CommandLine.ZeroImpactMode)
					{
						codeBuffer = CodeProfilerService.PublishedService.EnableZeroImpact();
						sqlBuffer = SqlProfilerService.PublishedService.EnableZeroImpact();
						gcBuffer = GCProfiling.GCProfilerService.PublishedService.EnableZeroImpact();
					}

					CloTraceType traceType = application.CommandLine.DefaultTraceType;

					bool bTraceCode = false;
					bool bTraceSql = false;
					bool bTraceGC = false;

					// Mapping example: PartialErrorsPlusGC turns on code, SQL (errors only) and
					// GC; Partial turns on code and SQL with SQL data discarded; Code turns on
					// code only; GC turns on GC only.
					if (traceType == CloTraceType.Both
						|| traceType == CloTraceType.Partial
						|| traceType == CloTraceType.PartialErrors
						|| traceType == CloTraceType.Code
						|| traceType == CloTraceType.BothPlusGC
						|| traceType == CloTraceType.PartialPlusGC
						|| traceType == CloTraceType.PartialErrorsPlusGC
						)
					{
						bTraceCode = true;
					}
					else if (traceType == CloTraceType.PerformanceCounters)
					{
						if (mod.ActiveProject != null
							&& mod.ActiveProject.CodePerformanceCounters != null
							&& mod.ActiveProject.CodePerformanceCounters.Length > 0)
						{
							bTraceCode = true;
							Trace.WriteLine(mod.ActiveProject.CodePerformanceCounters.Length
								+ " code performance counters configured.");
						}
						else
						{
							Trace.WriteLine("No code performance counters configured.");
						}

						// Discarding is set even when no counters are configured, so counter-only
						// runs keep no code data.
						CodeProfilerService.PublishedService.DiscardData = true;
					}

					if (traceType == CloTraceType.Both
						|| traceType == CloTraceType.Partial
						|| traceType == CloTraceType.PartialErrors
						|| traceType == CloTraceType.Sql
						|| traceType == CloTraceType.BothPlusGC
						|| traceType == CloTraceType.PartialPlusGC
						|| traceType == CloTraceType.PartialErrorsPlusGC
						)
					{
						bTraceSql = true;
						if (traceType == CloTraceType.Partial
							|| traceType == CloTraceType.PartialPlusGC)
						{
							SqlProfilerService.PublishedService.DiscardData = true;
						}
						else if (traceType == CloTraceType.PartialErrors
							|| traceType == CloTraceType.PartialErrorsPlusGC)
						{
							SqlProfilerService.PublishedService.CaptureOnlyErrors = true;
						}
					}
					else if (traceType == CloTraceType.PerformanceCounters)
					{
						if (mod.ActiveProject != null
							&& mod.ActiveProject.SqlPerformanceCounters != null
							&& mod.ActiveProject.SqlPerformanceCounters.Length > 0)
						{
							bTraceSql = true;
							Trace.WriteLine(mod.ActiveProject.SqlPerformanceCounters.Length
								+ " SQL performance counters configured.");
						}
						else
						{
							Trace.WriteLine("No SQL performance counters configured.");
						}

						SqlProfilerService.PublishedService.DiscardData = true;
					}

					if (traceType == CloTraceType.GC
						|| traceType == CloTraceType.BothPlusGC
						|| traceType == CloTraceType.PartialPlusGC
						|| traceType == CloTraceType.PartialErrorsPlusGC
						)
					{
						bTraceGC = true;

					}

					// DateTime.MinValue means no delayed start; tracing begins at once.
					DateTime startTime = application.CommandLine.StartTime;
					if (startTime != DateTime.MinValue)
					{
						Trace.WriteLine("Waiting until: " + startTime.ToString());
                    
						// The wait polls every 5 seconds, so the start time and remote commands
						// are only noticed up to 5 seconds late. A shutdown request clears every
						// trace flag and ends the wait, so no tracing happens.
						while (DateTime.Now < startTime)
						{
							Thread.Sleep(5000);

							// An early remote start ends the wait but keeps every trace flag as
							// chosen above.
							if (application.StartFlag)
							{
								Trace.WriteLine("Remote start request.");
								break;
							}

							if (application.ShutdownFlag)
							{
								Trace.WriteLine("Remote shutdown request.");
								bTraceCode = false;
								bTraceSql = false;
								bTraceGC = false;
								bLaunchUI = false;
								break;
							}
						}
					}

					// If nothing is selected, for example PerformanceCounters with no counters or
					// a shutdown during the wait, tracing, the post-trace import and the time loop
					// are all skipped.
					if (bTraceCode || bTraceSql || bTraceGC)
					{
						CodeProfilerService.ProfilerEnabledCode = bTraceCode;
						SqlProfilerService.ProfilerEnabledSql = bTraceSql;
						GCProfilerService.ProfilerEnabledGC = bTraceGC;

						// TimeSpan.MinValue means run with no time limit, until a key press or a
						// remote shutdown.
						TimeSpan duration = application.CommandLine.Duration;
						if (duration != TimeSpan.MinValue)
						{
							Trace.WriteLine("Profiling for: " + duration.ToString());
						}

						KeyPressMonitor keyPressMonitor = new KeyPressMonitor();
						// When non-interactive no key thread starts, so only the duration or a
						// remote shutdown ends the loop.
						if (!application.CommandLine.NonInteractive)
						{
							keyPressMonitor.StartKeyMonitor();
							Trace.WriteLine("Profiling enabled. Press enter or use 'Profiler.exe -i Stop' to stop.");
						}
						else
						{
							Trace.WriteLine("Profiling enabled. Use 'Profiler.exe -i Stop' to stop.");
						}

						bool bStopped = false;
						startTime = DateTime.Now;
						int n = 0;
						// One tick per second. Stop is tested before start, so when both flags are
						// set in the same tick profiling ends up enabled.
						while (duration == TimeSpan.MinValue || DateTime.Now - startTime < duration)
						{
							Thread.Sleep(1000);

							if (keyPressMonitor.KeyPressed)
							{
								break;
							}

							// A remote stop disables the services but keeps looping; bStopped
							// stops the check below from turning them back on.
							if (application.StopFlag)
							{
								Trace.WriteLine("Remote stop request.");
								CodeProfilerService.ProfilerEnabledCode = false;
								SqlProfilerService.ProfilerEnabledSql = false;
								GCProfilerService.ProfilerEnabledGC = false;
								bStopped = true;
							}

							if (application.StartFlag)
							{
								Trace.WriteLine("Remote start request.");
								CodeProfilerService.ProfilerEnabledCode = bTraceCode;
								SqlProfilerService.ProfilerEnabledSql = bTraceSql;
								GCProfilerService.ProfilerEnabledGC = bTraceGC;
								bStopped = false;
							}

							// Shutdown ends the loop and cancels the UI; a key press also ends the
							// loop but keeps bLaunchUI.
							if (application.ShutdownFlag)
							{
								Trace.WriteLine("Remote shutdown request.");
								bLaunchUI = false;
								break;
							}

							// Every tenth tick (about 10 seconds) it reports the time left, for
							// example about 50 seconds after the tenth tick of a one-minute run,
							// and restores any requested flag found cleared.
							if (++n % 10 == 0)
							{
								n = 0;

								if (duration != TimeSpan.MinValue)
								{
									Trace.WriteLine("Time remaining: " + (duration - (DateTime.Now - startTime)));
								}

								if (!bStopped)
								{
									if (bTraceCode && !CodeProfilerService.ProfilerEnabledCode)
									{
										Trace.WriteLine("Warning: Code profiling was disabled by another process.");
										CodeProfilerService.ProfilerEnabledCode = bTraceCode;
									}
									if (bTraceSql && !SqlProfilerService.ProfilerEnabledSql)
									{
										Trace.WriteLine("Warning: SQL profiling was disabled by another process.");
										SqlProfilerService.ProfilerEnabledSql = bTraceSql;
									}
									if (bTraceGC && !GCProfiling.GCProfilerService.ProfilerEnabledGC)
									{
										Trace.WriteLine("Warning: GC profiling was disabled by another process.");
										GCProfiling.GCProfilerService.ProfilerEnabledGC = bTraceGC;
									}
								}
							}
						}
                    
						// The flags are cleared, then a one-second pause follows before
						// zero-impact mode is turned off.
						SqlProfilerService.ProfilerEnabledSql = false;
						CodeProfilerService.ProfilerEnabledCode = false;
						GCProfiling.GCProfilerService.ProfilerEnabledGC = false;

						Thread.Sleep(1000);

						if (application.CommandLine.ZeroImpactMode)
						{
							CodeProfilerService.PublishedService.DisableZeroImpact();
							SqlProfilerService.PublishedService.DisableZeroImpact();
							GCProfiling.GCProfilerService.PublishedService.DisableZeroImpact();
						}

						// All imports are started before any is waited on, so they run together;
						// they are then awaited and ended in the order code, SQL, GC, and each End
						// follows its own wait.
						if (application.CommandLine.ImportAfterTrace)
						{
							IAsyncResult codeImportSyncResult = null;
							IAsyncResult sqlImportSyncResult = null;
							IAsyncResult gcImportSyncResult = null;
							
							bool shutDownImporter = application.CommandLine.UseFastInserter;

							if (codeBuffer != null)
							{
								Trace.WriteLine("Importing zero-impact code buffer...");
								
								codeImportSyncResult = CodeProfilerService.PublishedService.BeginImportBuffer(codeBuffer, null, shutDownImporter);
							}

							if (sqlBuffer != null)
							{
								Trace.WriteLine("Importing zero-impact SQL buffer...");

								sqlImportSyncResult = SqlProfilerService.PublishedService.BeginImportBuffer(sqlBuffer, null, shutDownImporter);
							}

							if (gcBuffer != null)
							{
								Trace.WriteLine("Importing zero-impact GC buffer...");

								gcImportSyncResult = GCProfiling.GCProfilerService.PublishedService.BeginImportBuffer(gcBuffer, null, shutDownImporter);
							}

							if (codeImportSyncResult != null)
							{
								codeImportSyncResult.AsyncWaitHandle.WaitOne();
								CodeProfilerService.PublishedService.EndImportBuffer(codeImportSyncResult);
							}

							if (sqlImportSyncResult != null)
							{
								sqlImportSyncResult.AsyncWaitHandle.WaitOne();
								SqlProfilerService.PublishedService.EndImportBuffer(sqlImportSyncResult);
							}

							if (gcImportSyncResult != null)
							{
								gcImportSyncResult.AsyncWaitHandle.WaitOne();
								GCProfiling.GCProfilerService.PublishedService.EndImportBuffer(gcImportSyncResult);
							}
                            
							Thread.Sleep(5000);
						}
					}

					// These filters are reset whether or not tracing ran, before any buffer import
					// or UI session.
					CodeProfilerService.PublishedService.DiscardData = false;
					SqlProfilerService.PublishedService.DiscardData = false;
					SqlProfilerService.PublishedService.CaptureOnlyErrors = false;
					GCProfiling.GCProfilerService.PublishedService.DiscardData = false;

					//
					// Import buffers specified on the command line now that
					// we're done tracing to avoid cluttering up our project files.
					//
					string[] buffersToImport = application.CommandLine.BuffersToImport;
					// Each buffer file is imported in turn; a failure is logged with its stack and
					// the next file is still tried. The trace text calls every file a code buffer.
					if (buffersToImport != null && buffersToImport.Length > 0)
					{
						bool shutDownImporter = application.CommandLine.UseFastInserter;

						foreach (string bufferFile in buffersToImport)
						{
							Trace.WriteLine("Importing zero-impact code buffer: " + bufferFile);
							try
							{
								application.ProfilerModule.ImportBuffer(bufferFile, null, shutDownImporter);
							}
							catch (Exception ex)
							{
								Trace.WriteLine(ex.ToString());
							}
						}

						Thread.Sleep(5000);
					}
					
					// Reports run only when no UI follows; ReportOutputFiles is passed along with
					// the report list as given.
					if (!bLaunchUI)
					{
						//
						// Execute batch of reports.
						//
						string[] reportsToRun = application.CommandLine.ReportsToRun;
						string[] reportOutputFiles = application.CommandLine.ReportOutputFiles;
						if (reportsToRun != null && reportsToRun.Length > 0)
						{
							ReportsModule reportsModule = application.ReportsModule;
							reportsModule.Initialize();
							reportsModule.RunReportBatch(reportsToRun, reportOutputFiles);
						}
					}

					ConsoleSupport.Visible = false;
				}
				else
				{
					// Outside console mode the UI opens unless NonInteractive is set.
					bLaunchUI = !application.CommandLine.NonInteractive;
				}

				// Interactive mode
				if (bLaunchUI)
				{
					ReportsModule reportsModule = application.ReportsModule;
					reportsModule.Initialize();

					// Application.Run blocks until the main form closes, and then shutdown
					// continues below.
					Application.Run(new MainForm());
				}

				// Each service has its enable flag cleared before it is disposed, in the order
				// SQL, code, GC; a normal finish returns 0.
				SqlProfilerService.ProfilerEnabledSql = false;
				SqlProfilerService.PublishedService.Dispose();

				CodeProfilerService.ProfilerEnabledCode = false;
				CodeProfilerService.PublishedService.Dispose();

				GCProfiling.GCProfilerService.ProfilerEnabledGC = false;
				GCProfiling.GCProfilerService.PublishedService.Dispose();

				ProfilerApplication.CurrentApplication.ExitCode = 0;
				return 0;
			}
			catch (Exception ex)
			{
				bool enableConsoleReStator = ConsoleSupport.Visible;
				try
				{
					// Failures while showing the console are swallowed so the crash report below
					// is still written.
					ConsoleSupport.Title = "Brareza Profiler";
					ConsoleSupport.Visible = true;
				}
				catch {}

				Trace.WriteLine("Abnormal program termination.");
				Trace.WriteLine("----");
				Trace.WriteLine(ex.ToString());
				Trace.WriteLine("----");

				// Without the console listener, Trace output does not reach the console, so the
				// report is written there directly; with it, the report would appear twice.
				if (Trace.Listeners["ConsoleTraceListener"] == null)
				{
					Console.WriteLine("Abnormal program termination.");
					Console.WriteLine("----");
					Console.WriteLine(ex.ToString());
					Console.WriteLine("----");
				}

				ProfilerCommandLineOptions options = ProfilerApplication.CurrentApplication.CommandLine;
				// Options are null when the failure came before the command line was stored, and
				// then it also waits for Enter.
				if (options == null || !options.NonInteractive)
				{
					Console.ReadLine();
				}

				ProfilerApplication.CurrentApplication.ExitCode = 1;
				return 1;
			}
		}

		//
		// Displays program usage.
		//
		private static void ShowUsage()
		{
			try
			{
				// Usage is shown in a form, and Application.Run blocks until it closes; any
				// failure to show it is only traced.
				Application.Run(new HelpForm());
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
			}
		}

		//
		// Determines whether another instance of the program is running.
		// This is an approximation because there is no guarantee that
		// another process running on another instance is this program
		// except that it's likely to have the same file name on disk.
		//
		private static bool AlreadyRunning()
		{
			// If the current process itself cannot be inspected, the outer catch makes the result
			// false.
			try
			{
				Process current = Process.GetCurrentProcess();
				string fileName = current.MainModule.FileName;
				// Under Mono every managed process shares the runtime binary path, so the program
				// file name is compared too.
				string programFileName = ProgramFileName(current);

				foreach (Process process in Process.GetProcesses())
				{
					try
					{
						// Processes whose module cannot be read throw an exception. Each such
						// process is skipped on its own, so one unreadable process does not end
						// the scan. Matching is by executable path and program file name.
						if (process.ProcessName != "System"
							&& process.ProcessName != "Idle"
							&& !process.HasExited
							&& process.Id != current.Id
							&& process.MainModule.FileName == fileName
							&& ProgramFileName(process) == programFileName)
						{
							return true;
						}
					}
					catch {}
				}
			}
			catch {}

			return false;
		}

		//
		// Under Mono every managed process runs the mono binary: the program is the file name of
		// the first argument after it that is not a runtime option.
		//
		private static string ProgramFileName(Process process)
		{
			// The cmdline file holds NUL-separated arguments, and index 0 (the runtime) is
			// skipped. For "mono\0--debug\0/opt/app/Profiler.exe\0" the split gives "mono",
			// "--debug", "/opt/app/Profiler.exe" and "", so it returns "Profiler.exe"; the empty
			// last entry is never chosen.
			string cmdline = "/proc/" + process.Id + "/cmdline";
			if (Type.GetType("Mono.Runtime") != null && File.Exists(cmdline))
			{
				string[] args = File.ReadAllText(cmdline).Split('\0');
				for (int i = 1; i < args.Length; i++)
				{
					if (args[i].Length > 0 && args[i][0] != '-')
					{
						return Path.GetFileName(args[i]);
					}
				}
			}
			// Off Mono, or when no argument fits, the full module path is returned, so both sides
			// of a comparison get the same kind of value.
			return process.MainModule.FileName;
		}


		//
		// Monitors key presses.
		//
		private class KeyPressMonitor
		{
			/// <summary>
			/// Static and volatile: the background thread writes it and the trace loop reads it;
			/// once true it is never reset, so a later monitor sees it as pressed.
			/// </summary>
			private static volatile bool keyPressed;

			public KeyPressMonitor()
			{
			}

			public bool KeyPressed
			{
				get { return keyPressed; }
			}

			public void StartKeyMonitor()
			{
				Thread thread = new Thread(new ThreadStart(KeyMonitor));
				// As a background thread it does not keep the process alive while blocked on
				// console input.
				thread.IsBackground = true;
				thread.Start();
			}

			private void KeyMonitor()
			{
				// Console.Read blocks until input arrives, which on a console is normally when
				// Enter is pressed.
				Console.Read();
				keyPressed = true;
			}
		}
	}
}
