/*
 * A handler signature for link events, with the sender typed as ReportBrowserForm.
 */
namespace Brareza.Profiling.UI.Forms
{
	using System.Windows.Forms;
	
	public delegate void LinkEventHandler(ReportBrowserForm sender, LinkEventArgs e);
}
