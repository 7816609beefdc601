/*
 * Defines the load start and end event kinds and the handler signature a LogMonitor uses to raise
 * them.
 */
namespace Brareza.LogViewer
{
	public enum LogMonitorEventType
	{
		BeginLoad,
		EndLoad,
	}

	public delegate void LogMonitorEventHandler(LogMonitor sender, LogMonitorEventArgs e);
}
