using System;
using System.Collections;
using System.Threading;

using Brareza.Profiling.Framework;
using Brareza.Profiling.Framework.Modules;

namespace Brareza.Profiling
{
	/// <summary>
	/// The running Profiler: its command line, its registered modules, the exit code it records,
	/// and the start, stop and shutdown requests that other processes raise through the services.
	/// </summary>
	public partial class ProfilerApplication
	{
		private static readonly ProfilerApplication currentApplication = new ProfilerApplication();

		private ProfilerCommandLineOptions commandLine;
		private Hashtable modules = new Hashtable();
		private int exitCode;
		private ManualResetEvent exited = new ManualResetEvent(false);

		private int startFlag;
		private int stopFlag;
		private int shutdownFlag;

		private ProfilerApplication()
		{
		}

		public static ProfilerApplication CurrentApplication
		{
			get { return currentApplication; }
		}

		public ProfilerCommandLineOptions CommandLine
		{
			get { return this.commandLine; }
			set { this.commandLine = value; }
		}

		/// <summary>
		/// Setting the exit code records it as RegistrySettings.LastExitCode and ends every remote
		/// Wait on this instance.
		/// </summary>
		public int ExitCode
		{
			get { return this.exitCode; }
			set
			{
				this.exitCode = value;
				RegistrySettings.LastExitCode = value;
				this.exited.Set();
			}
		}

		/// <summary>
		/// Blocks until this instance records its exit code.
		/// </summary>
		public void WaitForExit()
		{
			this.exited.WaitOne();
		}

		public void RegisterRuntimeModule(string name, object module)
		{
			lock (this.modules)
			{
				this.modules[name] = module;
			}
		}

		public object GetRuntimeModule(string name)
		{
			lock (this.modules)
			{
				return this.modules[name];
			}
		}

		public RemoteControlModule RemoteControlModule
		{
			get { return (RemoteControlModule)GetRuntimeModule(RemoteControlModule.ModuleName); }
		}

		public ProfilerModule ProfilerModule
		{
			get { return (ProfilerModule)GetRuntimeModule(ProfilerModule.ModuleName); }
		}

		public ReflectorModule ReflectorModule
		{
			get { return (ReflectorModule)GetRuntimeModule(ReflectorModule.ModuleName); }
		}

		/// <summary>
		/// A remote start request; reading it clears it, so each request is seen once.
		/// </summary>
		public bool StartFlag
		{
			get { return Interlocked.Exchange(ref this.startFlag, 0) != 0; }
		}

		public bool StopFlag
		{
			get { return Interlocked.Exchange(ref this.stopFlag, 0) != 0; }
		}

		public bool ShutdownFlag
		{
			get { return Interlocked.Exchange(ref this.shutdownFlag, 0) != 0; }
		}

		public void RequestStart()
		{
			Interlocked.Exchange(ref this.startFlag, 1);
		}

		public void RequestStop()
		{
			Interlocked.Exchange(ref this.stopFlag, 1);
		}

		public void RequestShutdown()
		{
			Interlocked.Exchange(ref this.shutdownFlag, 1);
		}
	}
}
