/*
 * Returns the UI module found by name; a null result stays null through the cast.
 */
using Brareza.Profiling.Framework.Modules;

namespace Brareza.Profiling
{
	public partial class ProfilerApplication
	{
		public UIModule UIModule
		{
			get { return (UIModule)GetRuntimeModule(UIModule.ModuleName); }
		}
	}
}
