/*
 * Passes a fixed localhost TCP URL on port 8255 to the base service control, and keeps one shared
 * instance in Default.
 */
using System.ServiceProcess;
using System.Management;
using System.Security.Principal;
using System.Security.AccessControl;

using Brareza.Profiling;

namespace Brareza.Profiling.CodeProfiling
{
	public class CodeProfilerServiceControl : ProfilerServiceControl
	{
		public static readonly CodeProfilerServiceControl Default = new CodeProfilerServiceControl();

		public CodeProfilerServiceControl() : base("tcp://localhost:8255/CodeProfilerService")
		{
		}
	}
}
