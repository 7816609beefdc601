using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// A series of dated values and how it is drawn. Each value is drawn multiplied by Scale, so
	/// series of different sizes can share the value axis. The chart that the series is added to
	/// becomes its owner.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartSeriesSettings
	{
		private Control owner;
		private ChartTitleSettings title;
		private ChartMarkSettings mark;
		private ChartLabelSettings labels;
		private ChartLineSettings projections;
		private ChartLineSettings line;
		private decimal scale = 1M;
		private ChartSeriesValueCollection values = new ChartSeriesValueCollection();

		public ChartSeriesSettings()
		{
			title = new ChartTitleSettings( null );
			mark = new ChartMarkSettings( null );
			labels = new ChartLabelSettings( null );
			projections = new ChartLineSettings( null );
			projections.Dash = DashStyle.Dot;
			line = new ChartLineSettings( null );
		}

		[ Description( "Determines the title of the series, shown in the legend." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartTitleSettings Title
		{
			get { return title; }
		}

		[ Description( "Determines the mark drawn at each value." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartMarkSettings Mark
		{
			get { return mark; }
		}

		[ Description( "Determines the label of each value, drawn above its mark." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLabelSettings Labels
		{
			get { return labels; }
		}

		[ Description( "Determines the lines drawn from each value to the axes." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLineSettings Projections
		{
			get { return projections; }
		}

		/// <summary>
		/// A series whose line is hidden is hidden whole: marks, labels and projections too. Its
		/// legend entry stays.
		/// </summary>
		[ Description( "Determines the line joining the values." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLineSettings Line
		{
			get { return line; }
		}

		[ Description( "Gets/sets the factor each value is multiplied by when drawn." ) ]
		[ DefaultValue( typeof( decimal ), "1" ) ]
		public decimal Scale
		{
			get { return scale; }
			set
			{
				if( scale != value )
				{
					scale = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Browsable( false ) ]
		public ChartSeriesValueCollection Values
		{
			get { return values; }
		}

		public override string ToString()
		{
			return "(" + GetType().Name + ")";
		}

		internal void SetOwner( Control owner )
		{
			this.owner = owner;
			title.SetOwner( owner );
			mark.SetOwner( owner );
			labels.SetOwner( owner );
			projections.SetOwner( owner );
			line.SetOwner( owner );
		}
	}
}
