/*
 * Field that log entries are sorted by: date, description, source, process or thread ID.
 */
namespace Brareza.LogViewer
{
	public enum LogSortType
	{
		Date,
		Description,
		Source,
		Process,
		Tid,
	}
}
