using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// The value scale runs from zero to the largest value shown. Major units carry the grid lines
	/// and labels, minor units the ticks between them; the chart takes them ten, twenty or fifty
	/// times (and so on) where they would lie too close to read.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartValueScaleSettings
	{
		private Control owner;

		private const int defaultMajorUnit = 20;
		private const int defaultMinorUnit = 5;
		private int majorUnit = defaultMajorUnit;
		private int minorUnit = defaultMinorUnit;


		internal ChartValueScaleSettings( Control owner )
		{
			this.owner = owner;
		}


		[ Description( "Gets/sets a value representing the major unit value of the scale." ) ]
		[ DefaultValue( defaultMajorUnit ) ]
		public int MajorUnit
		{
			get { return majorUnit; }
			set
			{
				if( majorUnit != value )
				{
					majorUnit = value;

					if( owner != null )
						owner.Invalidate();
				}
			}
		}


		[ Description( "Gets/sets a value representing the minor unit value of the scale." ) ]
		[ DefaultValue( defaultMinorUnit ) ]
		public int MinorUnit
		{
			get { return minorUnit; }
			set
			{
				if( minorUnit != value )
				{
					minorUnit = value;

					if( owner != null )
						owner.Invalidate();
				}
			}
		}


		public override string ToString()
		{
			return "(" + GetType().Name + ")";
		}


		internal void SetOwner( Control owner )
		{
			this.owner = owner;
		}
	}
}
