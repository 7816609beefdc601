/*
 * Declares the handler signatures for chart legend clicks, drawing and measuring, each taking a
 * sender and its own event arguments.
 */
namespace Brareza.Profiling.UI.Controls.ChartControl
{
	public delegate void LegendClickEventHandler(object sender, LegendClickEventArgs e);
	
	public delegate void DrawChartEventHandler(object sender, DrawChartEventArgs e);
	
	public delegate void MeasureChartEventHandler(object sender, MeasureChartEventArgs e);
}
