/*
 * Choice of whether a filter includes or excludes entries; IncludeMatching is an alias with the
 * same value as Include.
 */
namespace Brareza.LogViewer
{
	public enum FilterMode
	{
		Include,
		Exclude,
		IncludeMatching = Include,
	}
}
