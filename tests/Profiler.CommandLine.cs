/*
 * Runs Profiler.exe as a separate mono process for each command-line job and checks its exit code,
 * its console output, the files it leaves and what its Firebird stores hold. Start builds the
 * command line, working folder and environment: the shared registry folder, HOME, and, for another
 * user, a copied X authority file. Trace runs the profiler together with the profiled process,
 * Instance keeps a long-running profiler alive for remote commands, and Finish waits with a
 * one-minute limit. Stored opens the three stores of a folder from this process to count what a
 * run kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Framework;

namespace Brareza.Tests
{
	/// <summary>
	/// Each command-line job of Profiler.exe, run as a process from its start with -b (no standard
	/// input here) in the test folder, with relative paths after the switches. The Profiler takes
	/// ports 8255 and 8256, so these tests join the "Profiler application" collection.
	/// </summary>
	public class ProfilerCommandLineTests : ProfilerAppTest
	{
		/// <summary>
		/// One code event every trace sends; its 30 stays above the -y 10 limit that drops the Load
		/// event sent with 3.
		/// </summary>
		private const string Events = "code:30:Web:Page:Render";

		/// <summary>
		/// With a user, the command runs through runuser as that user, and HOME becomes the working
		/// folder instead of the shared registry folder.
		/// </summary>
		private Process Start(string folder, string program, string arguments, string user = null)
		{
			string path = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program) + "\" " + arguments;
			ProcessStartInfo info = user == null ? new ProcessStartInfo("mono", path)
				: new ProcessStartInfo("runuser", "-u " + user + " -- mono " + path);
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			info.WorkingDirectory = folder;
			info.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryFolder;
			info.EnvironmentVariables["HOME"] = user == null ? RegistryFolder : folder;
			string xauthority = Environment.GetEnvironmentVariable("XAUTHORITY");
			if (user != null && xauthority != null)
			{
				// The display's key, readable by the other user.
				info.EnvironmentVariables["XAUTHORITY"] = Path.Combine(folder, "Xauthority");
				File.WriteAllBytes(info.EnvironmentVariables["XAUTHORITY"], File.ReadAllBytes(xauthority));
			}
			return Process.Start(info);
		}

		private Process Profiler(string arguments)
		{
			// Runs in the test folder, so relative paths in arguments resolve there.
			return Start(Folder, "Profiler.exe", arguments);
		}

		/// <summary>
		/// Waits for the process to end (killed after a minute) and returns its output.
		/// </summary>
		private static string Finish(Process process, int expectedExitCode)
		{
			// Output is read on its own thread, as in Run, so a full pipe cannot stall the wait.
			string text = null;
			Thread reader = new Thread(() => { text = process.StandardOutput.ReadToEnd(); });
			reader.Start();
			if (!process.WaitForExit(60000))
			{
				process.Kill();
				throw new TimeoutException("The process did not end.");
			}
			reader.Join(5000);
			// On a wrong exit code, the process output becomes the assertion message.
			Assert.True(expectedExitCode == process.ExitCode, text);
			return text;
		}

		/// <summary>
		/// Used for processes started through Instance, whose output is already read by
		/// BeginOutputReadLine, so this overload does not touch the stream.
		/// </summary>
		private static int Finish(Process process)
		{
			if (!process.WaitForExit(60000))
			{
				process.Kill();
				throw new TimeoutException("The process did not end.");
			}
			return process.ExitCode;
		}

		/// <summary>
		/// Presses Enter on the window the process shows until it ends.
		/// </summary>
		private static void CloseWindow(Process process)
		{
			DateTime until = DateTime.Now.AddSeconds(30);
			// Each pass waits up to a second for the exit, then sends Return to the focused
			// window; it gives up after 30 seconds.
			while (!process.WaitForExit(1000) && DateTime.Now < until)
			{
				Process.Start(new ProcessStartInfo("xdotool", "key Return") { UseShellExecute = false }).WaitForExit(5000);
			}
		}

		/// <summary>
		/// A trace with the profiled-process stand-in sending the events while it runs.
		/// </summary>
		private string Trace(string folder, string arguments, params string[] events)
		{
			// The profiler starts first, and the profiled process, started with -w 30, sends the
			// events while it runs; both must exit with 0, and the profiler's output is returned.
			Process profiler = Start(folder, "Profiler.exe", arguments);
			Process profiled = Start(folder, "ProfiledProcess.exe", "-w 30 \"" + string.Join("\" \"", events) + "\"");
			Finish(profiled, 0);
			return Finish(profiler, 0);
		}

		/// <summary>
		/// Starts a console trace with no end and waits until it profiles, or shows the started text
		/// (past its single-instance check: a remote command is a Profiler.exe process too); its
		/// output goes to the builder.
		/// </summary>
		private Process Instance(StringBuilder output, string arguments = "-c -b -t Both", string started = "Profiling enabled.")
		{
			Process instance = Profiler(arguments);
			// The handler runs on another thread, hence the lock on the builder.
			instance.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
			instance.BeginOutputReadLine();
			DateTime until = DateTime.Now.AddSeconds(30);
			// Polls every 100 ms for up to 30 seconds until the started text appears.
			while (!output.ToString().Contains(started) && DateTime.Now < until)
			{
				Thread.Sleep(100);
			}
			Assert.Contains(started, output.ToString());
			return instance;
		}

		private static long[] Stored(string folder)
		{
			// The stores open relative to the current directory, so it is switched to the folder
			// and restored in finally, even if opening throws.
			string previous = Environment.CurrentDirectory;
			Environment.CurrentDirectory = folder;
			try
			{
				using (FbDataStoreCode code = new FbDataStoreCode())
				using (FbDataStoreSql sql = new FbDataStoreSql())
				using (FbDataStoreGC gc = new FbDataStoreGC())
				{
					// The counts are always in the order code, SQL, GC.
					return new long[] { code.Count, sql.Count, gc.Count };
				}
			}
			finally
			{
				Environment.CurrentDirectory = previous;
			}
		}

		private string SubFolder(string name)
		{
			// Returns the full path of the new folder.
			return Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;
		}

		[Fact]
		public void HelpShowsTheUsageAndABadSwitchExitsWithOne()
		{
			Process help = Profiler("-h");
			CloseWindow(help);
			Finish(help, 0);

			Process bad = Profiler("-b -t Nothing");
			CloseWindow(bad);
			// An unknown trace type makes the run exit with 1 and print this text first.
			Assert.StartsWith("Expected trace type.", Finish(bad, 1));
		}

		[Fact]
		public void AConsoleTraceStoresTheEventsItsFiltersKeep()
		{
			// -n drops the statement outside any call, -x the one under 5 ms; -s waits for its time.
			string output = Trace(Folder, "-c -b -t Both -e 00:00:05 -x 5 -n -s " + DateTime.Now.AddSeconds(2).Ticks,
				"sql:20::SELECT 0", Events, "sql:12::SELECT 1", "sql:2::SELECT 2", "gc:Orders:Shop:Billing");
			Assert.Contains("Waiting until: ", output);
			// Only Render and SELECT 1 are stored, and with -t Both nothing reaches the GC store.
			Assert.Equal(new long[] { 1, 1, 0 }, Stored(Folder));
		}

		[Fact]
		public void ZeroImpactBuffersAreImportedAfterTheTraceOrWithD()
		{
			string written = SubFolder("written");
			Trace(written, "-c -b -0 -t Both -e 00:00:04", Events, "sql:12::SELECT 1");
			string[] buffers = Directory.GetFiles(written, "*.prfbuffer");
			// One buffer file for each of the three stores, and nothing is stored during the
			// trace.
			Assert.Equal(3, buffers.Length);
			Assert.Equal(new long[] { 0, 0, 0 }, Stored(written));

			// Each buffer is copied into the test folder and named with its own -d, relative to
			// that folder.
			string arguments = "-c -b";
			foreach (string buffer in buffers)
			{
				File.Copy(buffer, Path.Combine(Folder, Path.GetFileName(buffer)));
				arguments += " -d \"" + Path.GetFileName(buffer) + "\"";
			}
			Finish(Profiler(arguments), 0);
			Assert.Equal(new long[] { 1, 1, 0 }, Stored(Folder));

			string imported = SubFolder("imported");
			// The fast inserter drops the call under 10 ms (-y).
			Trace(imported, "-c -b -0 -1 -f -t Both -y 10 -e 00:00:04", Events, "code:3:Web:Page:Load", "sql:12::SELECT 1");
			// Render at 30 passes -y 10, Load at 3 is dropped, and SELECT 1 is kept.
			Assert.Equal(new long[] { 1, 1, 0 }, Stored(imported));
		}

		[Fact]
		public void PresetsSetTheTraceTypeAndZeroImpact()
		{
			// :2 keeps only failing statements; :4 traces messages too.
			string errors = SubFolder("errors");
			Trace(errors, ":2 -b -1 -e 00:00:04", Events, "sql:12::SELECT 1", "sql:2:Deadlock:UPDATE t", "gc:Orders:Shop:Billing");
			// Three buffer files show that the preset turns on zero-impact mode; -1 leaves the
			// stores filled.
			Assert.Equal(3, Directory.GetFiles(errors, "*.prfbuffer").Length);
			// Only the deadlocking statement is kept, and the GC event is not stored under :2.
			Assert.Equal(new long[] { 1, 1, 0 }, Stored(errors));

			string gc = SubFolder("gc");
			Trace(gc, ":4 -b -1 -e 00:00:04", Events, "sql:12::SELECT 1", "gc:Orders:Shop:Billing");
			// Under :4 the GC event is stored as well.
			Assert.Equal(new long[] { 1, 1, 1 }, Stored(gc));
		}

		[Fact]
		public void RemoteCommandsReachTheRunningInstance()
		{
			StringBuilder output = new StringBuilder();
			// An earlier run's code, which Wait must not return.
			RegistrySettings.LastExitCode = 3;
			Process instance = Instance(output);
			try
			{
				Finish(Profiler("-c -b -i Stop"), 0);
				Finish(Profiler("-c -b -i Start"), 0);
				Process wait = Profiler("-c -b -i Wait");
				Thread.Sleep(2000);
				// The waiting command is still blocked while the instance runs.
				Assert.False(wait.HasExited);
				Finish(Profiler("-c -b -i Shutdown"), 0);
				// Wait reports this shutdown's 0, not the 3 written earlier.
				Assert.Contains("Last profiler exit code: 0", Finish(wait, 0));
				Assert.Equal(0, Finish(instance));
				// A shutdown also ends the wait for a scheduled start.
				Process scheduled = Instance(output, "-c -b -t Both -s " + DateTime.Now.AddHours(1).Ticks, "Waiting until:");
				Finish(Profiler("-c -b -i Shutdown"), 0);
				Assert.Equal(0, Finish(scheduled));
				Assert.Contains("Remote stop request.", output.ToString());
				Assert.Contains("Remote start request.", output.ToString());
				Assert.Contains("Remote shutdown request.", output.ToString());
			}
			finally
			{
				// Kills a leftover instance so the next test can take the ports.
				if (!instance.HasExited) instance.Kill();
			}
		}

		[Fact]
		public void ASecondInstanceExitsUnlessAllowed()
		{
			Process instance = Instance(new StringBuilder());
			try
			{
				// A second trace exits with 1, while -w lets a second instance with -t None run
				// and exit with 0.
				Assert.Contains("Brareza Profiler is already running on this machine.", Finish(Profiler("-c -b -t Both"), 1));
				Finish(Profiler("-c -b -w -t None"), 0);
				Finish(Profiler("-c -b -i Shutdown"), 0);
				Assert.Equal(0, Finish(instance));
			}
			finally
			{
				if (!instance.HasExited) instance.Kill();
			}
		}

		[Fact]
		public void ALoadedProjectSetsTheFiltersAndTheLogIsWritten()
		{
			Project project = new Project();
			project.SqlTraceDurationFilter = 5;
			Assert.True(project.Save(Path.Combine(Folder, "filters.apr")));

			// -t Sql stores no code events, and the project's filter of 5 drops SELECT 2 sent with
			// 2.
			Trace(Folder, "-c -b -l -p filters.apr -t Sql -e 00:00:04", "sql:12::SELECT 1", "sql:2::SELECT 2");
			Assert.Equal(new long[] { 0, 1, 0 }, Stored(Folder));
			// -l writes exactly one log file named "Profiler *.log" in the working folder.
			string[] logs = Directory.GetFiles(Folder, "Profiler *.log");
			Assert.Single(logs);
			Assert.Contains("Profiling for: 00:00:04", File.ReadAllText(logs[0]));

			// A project file that does not exist makes the run exit with 1.
			Assert.Contains("Failed to load project.", Finish(Profiler("-c -b -p missing.apr"), 1));
		}

		[Fact]
		public void AnUpdateIsInstalledSilentlyAndEndsTheRun()
		{
			string product = IntPtr.Size == 8 ? "Diagnostics64" : "Diagnostics";
			string files = SubFolder("updates");
			string mark = Path.Combine(Folder, "installed.txt");
			// The installer is written straight into the served folder.
			string installer = Path.Combine(files, product + "-99.0.exe");
			CompileMarker(installer, mark, "\"ok\"");
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "stubs", "update_server.py");
			Process server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" \"" + files + "\" 7939") { UseShellExecute = false });
			// Child processes copy this process's environment, so the profiler picks up the local
			// server address.
			Environment.SetEnvironmentVariable("BRAREZA_UPDATE_URL", "http://127.0.0.1:7939/");
			try
			{
				// Gives the server a second to start listening.
				Thread.Sleep(1000);
				Assert.DoesNotContain("Using the embedded", Finish(Profiler("-c -b -a always"), 0));
				DateTime until = DateTime.Now.AddSeconds(20);
				while (!File.Exists(mark) && DateTime.Now < until)
				{
					Thread.Sleep(100);
				}
				Assert.True(File.Exists(mark));

				// With the installer no longer served, the next run prints the "Using the
				// embedded" text.
				File.Delete(installer);
				Assert.Contains("Using the embedded", Finish(Profiler("-c -b -a always"), 0));
			}
			finally
			{
				Environment.SetEnvironmentVariable("BRAREZA_UPDATE_URL", null);
				server.Kill();
				server.WaitForExit(5000);
				// Removes the installer copy left in the temp folder.
				File.Delete(Path.Combine(Path.GetTempPath(), product + "-99.0.exe"));
			}
		}

		[Fact]
		public void TheReportBatchFailsWithoutSqlServer()
		{
			// -r exits with 1, reports an InvalidCastException, and leaves no report file.
			string output = Finish(Profiler("-c -b -r out.htm"), 1);
			Assert.Contains("Abnormal program termination.", output);
			Assert.Contains("InvalidCastException", output);
			Assert.False(File.Exists(Path.Combine(Folder, "out.htm")));
		}

		[Fact]
		public void ANonAdministratorGetsTheMessage()
		{
			// Under Mono root is the administrator; another user is not.
			bool root = Environment.UserName == "root";
			Process process = Start(Folder, "Profiler.exe", "-c -b", root ? "nobody" : null);
			CloseWindow(process);
			string output = Finish(process, 1);
			// The refusal is expected to be a plain message with exit code 1, not a crash.
			Assert.DoesNotContain("Abnormal program termination.", output);
			Assert.DoesNotContain("Using the embedded", output);
		}
	}
}
