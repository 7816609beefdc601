/*
 * Forwards start, stop, shutdown and wait commands to the default code profiler control and then
 * the SQL profiler control. Start, Stop and Shutdown turn any exception into a false result.
 */
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.Framework.Modules
{
	public class RemoteControlModule
	{
		public const string ModuleName = "RemoteControl";

		public bool Start()
		{
			try
			{
				CodeProfilerServiceControl.Default.Start();
				// If the code profiler call throws, this call is skipped, so a false result can
				// leave the two services in different states.
				SqlProfilerServiceControl.Default.Start();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Stop()
		{
			try
			{
				CodeProfilerServiceControl.Default.Stop();
				SqlProfilerServiceControl.Default.Stop();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Shutdown()
		{
			try
			{
				CodeProfilerServiceControl.Default.Shutdown();
				SqlProfilerServiceControl.Default.Shutdown();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool Wait()
		{
			try
			{
				CodeProfilerServiceControl.Default.Wait();
				SqlProfilerServiceControl.Default.Wait();
			}
			catch
			{
			}
			// Reports true even when a call threw; an exception from the first wait skips the
			// second.
			return true;
		}
	}
}
