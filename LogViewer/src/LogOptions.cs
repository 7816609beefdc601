/*
 * Bit flags for the five message priorities, combinable with bitwise OR.
 */
namespace Brareza.LogViewer
{
	[System.Flags]
	internal enum LogOptions
	{
		None				= 0,
		Errors				= 1,
		Warnings			= 2,
		Informational		= 4,
		Trace				= 8,
		Verbose				= 16,
	}
}
