/*
 * Exposes the auto-update module, looked up by its name and cast to its type.
 */
using Brareza.Profiling.Framework.Modules;

namespace Brareza.Profiling
{
	public partial class ProfilerApplication
	{
		public AutoUpdateModule AutoUpdateModule
		{
			get { return (AutoUpdateModule)GetRuntimeModule(AutoUpdateModule.ModuleName); }
		}
	}
}
