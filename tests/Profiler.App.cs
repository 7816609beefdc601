/*
 * Runs the profiler's module and services inside the test process and checks remote control, event
 * filtering and storage, zero-impact buffers, project files and automatic updates. Each test gets
 * a fresh temporary working folder, and the base constructor registers a new ProfilerModule with
 * the process-wide application. Tests call Initialize or NewProject before they profile. Dispose
 * ends profiling and disposes the three published services only when the module has a code store.
 * Helper programs run under mono with the same MONO_REGISTRY_PATH and HOME, so they see the same
 * registry, and small executables are compiled from C# source at run time.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
using Brareza.Diagnostics.AutoUpdate;
using Brareza.Diagnostics.UI.Forms;

namespace Brareza.Tests
{
	/// <summary>
	/// The Profiler's services are published on the fixed ports 8255 and 8256 and its switches are
	/// machine-wide, so these tests run alone.
	/// </summary>
	[CollectionDefinition("Profiler application", DisableParallelization = true)]
	public class ProfilerApplicationCollection
	{
	}

	/// <summary>
	/// Runs the Profiler's module and services in a temporary working folder (the Firebird stores
	/// live there) with the registry in a temporary folder, and starts the other processes a job
	/// needs with the same registry.
	/// </summary>
	[Collection("Profiler application")]
	public abstract class ProfilerAppTest : IDisposable
	{
		/// <summary>
		/// Set once by the static constructor and passed to every child process, so this process
		/// and its children read and write the same registry switches.
		/// </summary>
		protected static readonly string RegistryFolder;
		/// <summary>
		/// A new folder for each test instance, so each test's stores start empty; the "N" format
		/// gives 32 hex digits with no dashes.
		/// </summary>
		protected readonly string Folder = Path.Combine(Path.GetTempPath(), "brareza-profiler-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Captured by the field initializer, before the constructor changes the working folder, so
		/// Dispose can put it back.
		/// </summary>
		private readonly string previousFolder = Environment.CurrentDirectory;
		/// <summary>
		/// Dispose reads its CodeStore to decide whether profiling and the services need shutting
		/// down.
		/// </summary>
		protected ProfilerModule Module;

		/// <summary>
		/// Mono fixes the machine registry's folder at its first use in the process: a folder that
		/// other tests chose stays, and the other processes get the same.
		/// </summary>
		static ProfilerAppTest()
		{
			// A value that is already set, by the environment or an earlier test class, is kept,
			// because Mono keeps the folder it first used.
			RegistryFolder = Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH");
			if (RegistryFolder == null)
			{
				// A fixed name, not one per test, so every test class in the run shares one
				// registry folder.
				RegistryFolder = Path.Combine(Path.GetTempPath(), "brareza-profiler-registry");
				// The variable is set in this process too, so its own registry use matches what
				// the children are given.
				Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
			}
		}

		protected ProfilerAppTest()
		{
			// The working folder is switched before the module is created, so anything it creates
			// relative to the current directory lands in the test folder.
			Directory.CreateDirectory(Folder);
			Environment.CurrentDirectory = Folder;
			Module = new ProfilerModule();
			// Registering under ModuleName means code that asks the current application for this
			// module gets this test's instance.
			ProfilerApplication.CurrentApplication.RegisterRuntimeModule(ProfilerModule.ModuleName, Module);
		}

		/// <summary>
		/// Compiles a program that writes text (a C# expression over its args) to the file mark,
		/// as the stand-ins of outside programs the jobs start (an installer, the decompiler).
		/// </summary>
		protected static void CompileMarker(string program, string mark, string text)
		{
			// Only System.dll is referenced, so the marker's source may use nothing else; text is
			// pasted in as raw C#, so "\"ok\"" makes the program write ok.
			CompilerParameters parameters = new CompilerParameters(new string[] { "System.dll" });
			parameters.GenerateExecutable = true;
			parameters.OutputAssembly = program;
			// mark goes inside a verbatim string literal in the generated source; an empty Errors
			// collection means the compile succeeded, and any error fails the test here.
			Assert.Empty(new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
				"public class Marker { public static void Main(string[] args) { System.IO.File.WriteAllText(@\"" + mark + "\", " + text + "); } }").Errors);
		}

		public virtual void Dispose()
		{
			// The code store is null when the test never called Initialize (the project test), and
			// then ending profiling and disposing the services are skipped.
			if (Module.CodeStore != null)
			{
				// Profiling is ended before the services it feeds are disposed.
				Module.EndProfiling(false);
				CodeProfilerService.PublishedService.Dispose();
				SqlProfilerService.PublishedService.Dispose();
				GCProfilerService.PublishedService.Dispose();
			}
			// The old working folder is restored first, so the test folder is no longer the
			// current directory when it is deleted.
			Environment.CurrentDirectory = previousFolder;
			// Delete errors are swallowed, so a leftover folder does not fail the test.
			try { Directory.Delete(Folder, true); } catch {}
		}

		/// <summary>
		/// Runs a program of the test folder under mono, with the registry in RegistryFolder, and
		/// returns its exit code; it is killed after a minute.
		/// </summary>
		protected static int Run(string program, string arguments, out string output)
		{
			// The program is resolved against the test binaries' folder, not the working folder,
			// and quoted so a space in that path survives; arguments are appended as given.
			ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			// HOME is pointed at the same folder, so the child's registry matches this process's.
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryFolder;
			info.EnvironmentVariables["HOME"] = RegistryFolder;
			using (Process process = Process.Start(info))
			{
				string text = null;
				// Output is read on its own thread, so a child that fills its pipe cannot stall
				// while this thread waits for the exit.
				Thread reader = new Thread(() => { text = process.StandardOutput.ReadToEnd(); });
				reader.Start();
				// 60000 ms is the one-minute limit; on timeout the child is killed before the
				// exception.
				if (!process.WaitForExit(60000))
				{
					process.Kill();
					throw new TimeoutException(program + " did not end.");
				}
				// The join is bounded at five seconds; if the reader is not done, text can still
				// be null, which the next line turns into an empty string.
				reader.Join(5000);
				// Trimming removes the trailing newline, so tests can compare the whole output
				// with Equal.
				output = (text ?? string.Empty).Trim();
				return process.ExitCode;
			}
		}

		/// <summary>
		/// The stand-in profiled process, sending the events its arguments name.
		/// </summary>
		protected static string Profiled(params string[] events)
		{
			string output;
			// Each event is quoted and the events are space-joined, e.g. ("a b", "c") gives "a b"
			// and "c" each in quotes; a non-zero exit fails the test, and the summary line such as
			// "code 2 sql 3 gc 1" is returned.
			Assert.Equal(0, Run("ProfiledProcess.exe", "\"" + string.Join("\" \"", events) + "\"", out output));
			return output;
		}
	}

	public class ProfilerAppRemoteControlTests : ProfilerAppTest
	{
		/// <summary>
		/// Prints the four command results separated by spaces and exits with
		/// RegistrySettings.LastExitCode; the doubled quotes are verbatim-string escapes for a
		/// one-space literal.
		/// </summary>
		private const string ClientSource = @"
using System;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;
public class RemoteClient
{
	public static int Main(string[] args)
	{
		RemoteControlModule remote = new RemoteControlModule();
		Console.WriteLine(remote.Start() + "" "" + remote.Stop() + "" "" + remote.Shutdown() + "" "" + remote.Wait());
		return RegistrySettings.LastExitCode;
	}
}";

		/// <summary>
		/// Polls every 50 ms for up to 30 seconds and returns true as soon as flag does, or false
		/// on timeout.
		/// </summary>
		private static bool Seen(Func<bool> flag)
		{
			DateTime until = DateTime.Now.AddSeconds(30);
			while (DateTime.Now < until)
			{
				if (flag()) return true;
				Thread.Sleep(50);
			}
			return false;
		}

		[Fact]
		public void RemoteCommandsRaiseEachFlagOnceAndWaitReturnsTheExitCode()
		{
			// With no instance running, the commands fail.
			Assert.False(new RemoteControlModule().Start());

			// Initialize comes only after the failing Start, so that Start is checked with no
			// instance running.
			Module.Initialize();

			// ProfilerApplication's assembly is referenced by its location, so the client binds to
			// the same profiler code as this process.
			CompilerParameters parameters = new CompilerParameters(new string[] {
				"System.dll", "System.Runtime.Remoting.dll", typeof(ProfilerApplication).Assembly.Location });
			parameters.GenerateExecutable = true;
			// The client is written to the base directory because Run resolves programs there.
			parameters.OutputAssembly = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteClient.exe");
			CompilerResults compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, ClientSource);
			Assert.Empty(compiled.Errors);

			ProfilerApplication application = ProfilerApplication.CurrentApplication;
			int exitCode = -1;
			string output = null;
			// Run blocks until the client exits, which happens only after its Wait returns, so it
			// runs on its own thread; exitCode and output are read only after Join.
			Thread client = new Thread(() => exitCode = Run("RemoteClient.exe", string.Empty, out output));
			client.Start();

			// Each command reaches the code and the SQL service; all have landed once the client
			// waits. Each flag is then seen once.
			FieldInfo remoteWaits = typeof(ProfilerService).GetField("remoteWaits", BindingFlags.NonPublic | BindingFlags.Static);
			Assert.True(Seen(() => (int)remoteWaits.GetValue(null) > 0));
			// A flag reads true once and false afterwards, as the next three asserts show, so the
			// true reads must come first.
			Assert.True(application.StartFlag);
			Assert.True(application.StopFlag);
			Assert.True(application.ShutdownFlag);
			Assert.False(application.StartFlag);
			Assert.False(application.StopFlag);
			Assert.False(application.ShutdownFlag);

			// The client is still blocked in Wait until an exit code is set.
			Assert.True(client.IsAlive);
			// Setting ExitCode releases the wait; the client returns
			// RegistrySettings.LastExitCode, so 3 is expected as its exit code.
			application.ExitCode = 3;
			Assert.True(client.Join(60000));
			Assert.Equal("True True True True", output);
			Assert.Equal(3, exitCode);
		}
	}

	public class ProfilerAppEventTests : ProfilerAppTest
	{
		[Fact]
		public void EventsOfAProfiledProcessAreFilteredAndStored()
		{
			// Initialize picks the stores.
			Module.Initialize();
			// No SQL Server here: the embedded Firebird stores.
			Assert.IsType<FbDataStoreCode>(Module.CodeStore);
			Assert.IsType<FbDataStoreSql>(Module.SqlStore);

			Project project = Module.ActiveProject;
			// The "Noise" disallow filter drops the Noise:Timer:Tick event, and the duration
			// filter of 5 drops the SQL event sent with 1.
			project.CodeTraceDisallowFilters = new string[] { "Noise" };
			// Each filter change is followed by its notify call before profiling begins.
			Module.NotifyCodeFiltersChanged();
			project.SqlTraceDurationFilter = 5;
			Module.NotifySqlFiltersChanged();

			// Profiling off: the process sends nothing.
			Assert.Equal("code 0 sql 0 gc 0", Profiled("code:3:Web:Page:Render", "sql:10::SELECT 1"));

			Module.BeginProfiling(true, true, true);
			// These counts are what the process sent; filtering happens afterwards, so only 1 code
			// event (Noise dropped) and 2 SQL events (SELECT 1 at 10 and the deadlock at 20;
			// SELECT 2 at 1 is under 5) are stored.
			Assert.Equal("code 2 sql 3 gc 1", Profiled("code:3:Web:Page:Render", "code:2:Noise:Timer:Tick",
				"sql:10::SELECT 1", "sql:1::SELECT 2", "sql:20:Deadlock victim:UPDATE t SET a = 1", "gc:Orders:Shop:Billing"));
			// The stores are checked only after profiling has ended.
			Module.EndProfiling(true);

			Assert.Equal(1, Module.CodeStore.Count);
			Assert.Equal("Render", ((CombinedCodeProfilingEvent)Module.CodeStore.Retrieve(0)).MethodName);
			Assert.Equal(2, Module.SqlStore.Count);
			Assert.Equal("SELECT 1", ((CombinedSqlProfilingEvent)Module.SqlStore.Retrieve(0)).CommandText);

			// With DiscardData set the process still sends (code 1 sql 1), but the store counts
			// stay at 1 and 2.
			CodeProfilerService.PublishedService.DiscardData = true;
			SqlProfilerService.PublishedService.DiscardData = true;
			// GC tracing is off here, hence gc 0.
			Module.BeginProfiling(true, true, false);
			Assert.Equal("code 1 sql 1 gc 0", Profiled("code:3:Web:Page:Render", "sql:10::SELECT 1"));
			Module.EndProfiling(true);
			Assert.Equal(1, Module.CodeStore.Count);
			Assert.Equal(2, Module.SqlStore.Count);
		}
	}

	public class ProfilerAppBufferTests : ProfilerAppTest
	{
		/// <summary>
		/// A buffer file path returned by EnableZeroImpact; the export test reads it with
		/// File.ReadAllBytes.
		/// </summary>
		private string codeBuffer;
		private string sqlBuffer;

		/// <summary>
		/// Profiles in zero-impact mode, as the console's -0 does.
		/// </summary>
		private void ProfileToBuffers()
		{
			Module.Initialize();
			// Zero-impact mode is enabled on both services before profiling begins.
			codeBuffer = CodeProfilerService.PublishedService.EnableZeroImpact();
			sqlBuffer = SqlProfilerService.PublishedService.EnableZeroImpact();
			Assert.Equal(ServiceBufferState.ZeroImpact, CodeProfilerService.PublishedService.BufferState);

			Module.BeginProfiling(true, true, false);
			Assert.Equal("code 2 sql 1 gc 0", Profiled("code:3:Web:Page:Render", "code:4:Web:Page:Load", "sql:10::SELECT 1"));
			// Profiling is ended before zero-impact mode is disabled.
			Module.EndProfiling(true);
			CodeProfilerService.PublishedService.DisableZeroImpact();
			SqlProfilerService.PublishedService.DisableZeroImpact();

			// In zero-impact mode the events went only to the buffer files, so both stores are
			// still empty.
			Assert.Equal(0, Module.CodeStore.Count);
			Assert.Equal(0, Module.SqlStore.Count);
		}

		[Fact]
		public void ZeroImpactBuffersFillTheStoresWhenImported()
		{
			ProfileToBuffers();

			// The code buffer is imported through the module in one call; the SQL buffer goes
			// through the service's Begin/End pair.
			Module.ImportBuffer(codeBuffer, null, true);
			IAsyncResult import = SqlProfilerService.PublishedService.BeginImportBuffer(sqlBuffer, null, false);
			// The wait is bounded at a minute, then EndImportBuffer completes the call.
			Assert.True(import.AsyncWaitHandle.WaitOne(60000));
			SqlProfilerService.PublishedService.EndImportBuffer(import);

			// Both Render and Load reach the code store, and SELECT 1 reaches the SQL store.
			Assert.Equal(2, Module.CodeStore.Count);
			Assert.Equal(1, Module.SqlStore.Count);
		}

		[Fact]
		public void ExportFileSectionsGoToTheirStores()
		{
			ProfileToBuffers();

			// An "Enhanced" export file: the code and SQL sections, no GC section.
			byte[] code = File.ReadAllBytes(codeBuffer);
			byte[] sql = File.ReadAllBytes(sqlBuffer);
			string export = Path.Combine(Folder, "export.buffer");
			using (BinaryWriter writer = new BinaryWriter(File.Create(export)))
			{
				// BinaryWriter writes a string with a length prefix, here one byte followed by the
				// 8 characters of "Enhanced".
				writer.Write("Enhanced");
				// Four 8-byte header values follow the tag, 32 bytes in all, so the code section
				// starts right after them; with the tag ending at position 9, codeOffset is 41.
				long codeOffset = writer.BaseStream.Position + 32;
				writer.Write(0L);
				// The second and third header values are where the code and SQL sections start; -1
				// goes in the last slot, matching the missing GC section.
				writer.Write(codeOffset);
				writer.Write(codeOffset + code.Length);
				writer.Write(-1L);
				writer.Write(code);
				writer.Write(sql);
			}

			// Each section is routed to its own store, giving the same counts as the separate
			// imports.
			Module.ImportBuffer(export, null, false);
			Assert.Equal(2, Module.CodeStore.Count);
			Assert.Equal(1, Module.SqlStore.Count);

			string corrupt = Path.Combine(Folder, "corrupt.buffer");
			using (BinaryWriter writer = new BinaryWriter(File.Create(corrupt)))
			{
				// An unknown tag with no header; Assert.Throws needs the exact type Exception, not
				// a subclass.
				writer.Write("Nonsense");
			}
			Assert.Throws<Exception>(() => Module.ImportBuffer(corrupt, null, false));
		}
	}

	public class ProfilerAppProjectTests : ProfilerAppTest
	{
		[Fact]
		public void ASavedProjectLoadsWithItsFiltersAndCounters()
		{
			// Initialize is never called here, so CodeStore stays null and Dispose skips the
			// service shutdown.
			Module.NewProject();
			Project project = Module.ActiveProject;
			project.CodeTraceAllowFilters = new string[] { "Web\\Page", "Data" };
			project.CodeTraceDisallowFilters = new string[] { "Noise" };
			project.SqlTraceFilters = new string[] { "$Duration > 5" };
			project.SqlTraceDurationFilter = 2.5;
			project.SqlTraceCaptureOnlyErrors = true;
			// Two types named PerformanceCounterDefinition live in the code and SQL namespaces, so
			// each is qualified.
			project.CodePerformanceCounters = new Profiling.CodeProfiling.PerformanceCounterDefinition[] {
				new Profiling.CodeProfiling.PerformanceCounterDefinition("Renders", "Web", "Page") };
			project.SqlPerformanceCounters = new Profiling.SQLProfiling.PerformanceCounterDefinition[] {
				new Profiling.SQLProfiling.PerformanceCounterDefinition("Slow", "$Duration > 100") };
			string path = Path.Combine(Folder, "Test.apr");
			Assert.True(Module.SaveProject(path));

			// A new project must not carry the saved settings over, as the empty allow filters
			// show.
			Module.NewProject();
			Assert.Empty(Module.ActiveProject.CodeTraceAllowFilters);

			Assert.True(Module.LoadProject(path));
			project = Module.ActiveProject;
			// The loaded project records the file it came from.
			Assert.Equal(path, project.Path);
			Assert.Equal(new string[] { "Web\\Page", "Data" }, project.CodeTraceAllowFilters);
			Assert.Equal(new string[] { "Noise" }, project.CodeTraceDisallowFilters);
			Assert.Equal(new string[] { "$Duration > 5" }, project.SqlTraceFilters);
			Assert.Equal(2.5, project.SqlTraceDurationFilter);
			Assert.True(project.SqlTraceCaptureOnlyErrors);
			Assert.Equal("Renders", project.CodePerformanceCounters[0].Name);
			Assert.Equal("Page", project.CodePerformanceCounters[0].SubCategory);
			Assert.Equal("$Duration > 100", project.SqlPerformanceCounters[0].Filter);

			// A project that fails to load leaves the active one.
			Assert.False(Module.LoadProject(Path.Combine(Folder, "Missing.apr")));
			// The failed load returns false and keeps the very same project object active.
			Assert.Same(project, Module.ActiveProject);
		}
	}

	public class ProfilerAppAutoUpdateTests : ProfilerAppTest
	{
		[Fact]
		public void AnAutomatedCheckOrTheWizardInstallsTheUpdate()
		{
			// The installer the stand-in update service offers: it leaves a mark.
			string mark = Path.Combine(Folder, "installed.txt");
			// IntPtr.Size is 8 in a 64-bit process; the name picks which installer file the server
			// offers.
			string product = IntPtr.Size == 8 ? "Diagnostics64" : "Diagnostics";
			string files = Path.Combine(Folder, "updates");
			Directory.CreateDirectory(files);
			CompileMarker(Path.Combine(files, product + "-99.0.exe"), mark, "\"ok\"");

			// The script is found three folders above the test binaries, and it serves the updates
			// folder on port 7938.
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "update_server.py");
			Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + files + "\" 7938") { UseShellExecute = false });
			// The downloaded copy of the installer is deleted from the temp folder in finally.
			string installer = Path.Combine(Path.GetTempPath(), product + "-99.0.exe");
			try
			{
				// Points the update service at the local server for this process.
				Environment.SetEnvironmentVariable(UpdateService.UrlVariable, "http://127.0.0.1:7938");
				AutoUpdateModule module = new AutoUpdateModule();
				DateTime until = DateTime.Now.AddSeconds(20);
				bool restart = false;
				// Retried for up to 20 seconds because the server may not be listening yet; the
				// loop stops at the first true result.
				while (!restart && DateTime.Now < until)
				{
					restart = module.CheckForUpdates(true, false);
				}
				Assert.True(restart);

				until = DateTime.Now.AddSeconds(20);
				// The installer runs on its own, so the test polls for its mark instead of waiting
				// on a process.
				while (!File.Exists(mark) && DateTime.Now < until)
				{
					Thread.Sleep(100);
				}
				Assert.True(File.Exists(mark));

				// Through the wizard: a download that fails shows its error and installs nothing;
				// Install then downloads and starts the listed update.
				File.Delete(mark);
				string served = Path.Combine(files, product + "-99.0.exe");
				string error = null;
				// A Windows Forms timer ticks from the message loop that shows the wizard, which
				// lets the test drive the wizard while CheckForUpdates is still running.
				System.Windows.Forms.Timer click = new System.Windows.Forms.Timer();
				click.Interval = 200;
				click.Tick += delegate
				{
					AutoUpdateWizardForm wizard = System.Windows.Forms.Application.OpenForms.OfType<AutoUpdateWizardForm>().FirstOrDefault();
					// Ticks before the wizard is visible do nothing; after that the timer stops,
					// so the clicks happen only once.
					if (wizard == null || !wizard.Visible)
						return;
					click.Stop();
					System.Windows.Forms.Button install = wizard.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "Install");
					// With the served file moved away, the first Install's download fails, leaving
					// RestartRequired false and an error in the first label.
					File.Move(served, served + ".away");
					install.PerformClick();
					error = wizard.RestartRequired + " " + wizard.Controls.OfType<System.Windows.Forms.Label>().First().Text;
					// The file is put back, so the second Install downloads and starts the update.
					File.Move(served + ".away", served);
					install.PerformClick();
				};
				click.Start();
				// CheckForUpdates returns only after the wizard, and the install through it makes
				// the result true.
				Assert.True(module.CheckForUpdates(false, false));
				click.Dispose();
				Assert.StartsWith("False The update could not be installed", error);
				until = DateTime.Now.AddSeconds(20);
				while (!File.Exists(mark) && DateTime.Now < until)
				{
					Thread.Sleep(100);
				}
				Assert.True(File.Exists(mark));
			}
			finally
			{
				// Cleared, so later tests do not reach the local server.
				Environment.SetEnvironmentVariable(UpdateService.UrlVariable, null);
				// The server is killed and waited for, so its port is released.
				server.Kill();
				server.WaitForExit(5000);
				File.Delete(installer);
			}
		}
	}
}
