/*
 * Direction in which log entries are sorted: ascending or descending.
 */
namespace Brareza.LogViewer
{
	public enum LogSortOrder
	{
		Ascending,
		Descending,
	}
}
