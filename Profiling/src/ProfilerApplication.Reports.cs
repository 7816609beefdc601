/*
 * Gives typed access to the reports module, found by its ModuleName.
 */
using Brareza.Profiling.Framework.Modules;

namespace Brareza.Profiling
{
	public partial class ProfilerApplication
	{
		public ReportsModule ReportsModule
		{
			get { return (ReportsModule)GetRuntimeModule(ReportsModule.ModuleName); }
		}
	}
}
