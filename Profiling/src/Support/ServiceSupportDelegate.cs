/*
 * Declares a callback type that takes no arguments and returns nothing.
 */
namespace Brareza.Profiling.Support
{
	public delegate void ServiceSupportDelegate();
}
