namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// Enumeration for showing various styles of grids in the chart control. These values are flags.
	/// </summary>
	public enum ChartGridStyles 
	{
		/// <summary>
		/// Members take implicit values 0, 1 and 2.
		/// </summary>
		None,
		Minor,
		Major
	} 

	/// <summary>
	/// Enumeration for the various positions of the legend in a chart control.
	/// </summary>
	public enum ChartLegendPosition
	{
		Top,
		Left,
		Right,
		Bottom
	}

	/// <summary>
	/// Enumeration for the various types of markups in the chart control.
	/// </summary>
	public enum ChartMarkShapes
	{
		None, 
		Circle, 
		Diamond,
		Square,
		Triangle,
	}

	/// <summary>
	/// Enumeration for the types of tick marks in the control.
	/// </summary>
	public enum ChartTickMarkTypes
	{
		None,
		Inside,
		Outside,
		Cross
	}

	/// <summary>
	/// Enumeration for the values for stretching the background image in the chart control.
	/// </summary>
	public enum BackgroundImageStyle
	{
		CenterImage,
		TileImage,
		StretchImage,
		UnscalledImage
	}

	/// <summary>
	/// Units run from smallest to largest, with implicit values 0 to 3.
	/// </summary>
	public enum ChartTimeUnits
	{
		Seconds,
		Minutes,
		Hours,
		Days
	}
}
