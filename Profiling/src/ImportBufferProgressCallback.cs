/*
 * A progress callback for an import, given bytes processed and total bytes.
 */
namespace Brareza.Profiling {
	public delegate void ImportBufferProgressCallback(long bytesProcessed, long bytesTotal);
}
