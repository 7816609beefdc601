/*
 * Adds a value scale to the axis settings. The scale shares the axis's owner control, and SetOwner
 * passes a new owner on to it so both repaint the same control.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartValueAxisSettings : ChartAxisSettingsBase
	{
		private ChartValueScaleSettings scale;


		internal ChartValueAxisSettings( Control owner ) : base( owner )
		{
			scale = new ChartValueScaleSettings( owner );
		}


		/// <summary>
		/// Content visibility makes the designer save the scale's own properties; the property
		/// itself has no setter.
		/// </summary>
		[ Description( "Determines the display settings for the scale of the axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartValueScaleSettings Scale
		{
			get { return scale; }
		}


		internal override void SetOwner( Control owner )
		{
			base.SetOwner( owner );
			scale.SetOwner( owner );
		}
	}
}
