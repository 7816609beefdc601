/*
 * Signature for handlers that receive raw bytes from a LogFeed together with the remote host name.
 */
namespace Brareza.LogViewer
{
	public delegate void NewDataEventHandler(LogFeed sender, byte[] data, string remoteHost);
}
