/*
 * Holds only the name constant of the GuidLookup module.
 */
namespace Brareza.Profiling.Framework.Modules
{
	public class GuidLookupModule
	{
		public const string ModuleName = "GuidLookup";
	}
}
