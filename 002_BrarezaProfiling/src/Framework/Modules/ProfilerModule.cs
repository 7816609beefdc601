namespace Brareza.Profiling.Framework.Modules
{
	/// <summary>
	/// The profiling core: the active project, the data stores and the services that fill them.
	/// </summary>
	public partial class ProfilerModule
	{
		public const string ModuleName = "Profiler";
	}
}
