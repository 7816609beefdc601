/*
 * Builds on the shared title and labels by adding a time scale, made with the same owner so its
 * changes repaint the chart.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// The horizontal axis, scaled in time.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartTimeAxisSettings : ChartAxisSettingsBase
	{
		private ChartTimeScaleSettings scale;


		internal ChartTimeAxisSettings( Control owner ) : base( owner )
		{
			// Chart's auto scaling writes Minimum, Maximum, MajorUnit and MinorUnit into this
			// object during paint.
			scale = new ChartTimeScaleSettings( owner );
		}


		[ Description( "Determines the display settings for the scale of the axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartTimeScaleSettings Scale
		{
			get { return scale; }
		}
	}
}
