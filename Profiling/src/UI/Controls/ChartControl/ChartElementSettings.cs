/*
 * Holds the display settings of chart parts: lines, marks, labels, the grid and the legend. Each
 * keeps its owner control and calls Invalidate on it only when a setter gets a value different
 * from the stored one, so assigning the same value twice repaints nothing. A null owner is
 * allowed; values are then stored without any repaint. Grid and legend build their lines with the
 * same owner, so one control gets invalidated for every change in the tree.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// The settings of a line: a series line, its projections, the grid lines or the legend border.
	/// An empty color falls back to the owner's ForeColor.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartLineSettings
	{
		private Control owner;
		/// <summary>
		/// Empty means follow the owner's ForeColor, resolved at every read so later ForeColor
		/// changes carry through.
		/// </summary>
		private Color color = Color.Empty;
		private DashStyle dash = DashStyle.Solid;
		private bool visible = true;

		internal ChartLineSettings( Control owner )
		{
			this.owner = owner;
		}

		[ Description( "Gets/sets a value representing the color of the line." ) ]
		public Color Color
		{
			get
			{
				// While an owner is set this never returns Empty; without one, Empty is returned
				// as stored.
				if( color == Color.Empty && owner != null )
					return owner.ForeColor;
				return color;
			}
			set
			{
				// Compares against the stored field, not the resolved color, so explicitly setting
				// the current ForeColor still stores it and stops it following later changes.
				if( color != value )
				{
					color = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Description( "Gets/sets a value representing the dash style of the line." ) ]
		[ DefaultValue( DashStyle.Solid ) ]
		public DashStyle Dash
		{
			get { return dash; }
			set
			{
				if( dash != value )
				{
					dash = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Description( "Gets/sets a value representing whether the line is drawn." ) ]
		[ DefaultValue( true ) ]
		public bool Visible
		{
			get { return visible; }
			set
			{
				if( visible != value )
				{
					visible = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		internal Pen CreatePen()
		{
			// Uses the resolved Color; the caller owns the new pen and must dispose it, as Chart
			// does with using blocks.
			Pen pen = new Pen( Color );
			pen.DashStyle = dash;
			return pen;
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

	/// <summary>
	/// The mark drawn at each value of a series.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartMarkSettings
	{
		private Control owner;
		private ChartMarkShapes shape = ChartMarkShapes.None;
		private Color fillColor = Color.White;
		private Color borderColor = Color.Black;

		internal ChartMarkSettings( Control owner )
		{
			this.owner = owner;
		}

		[ Description( "Gets/sets a value representing the shape of the mark." ) ]
		[ DefaultValue( ChartMarkShapes.None ) ]
		public ChartMarkShapes Shape
		{
			get { return shape; }
			set
			{
				if( shape != value )
				{
					shape = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Description( "Gets/sets a value representing the color filling the mark." ) ]
		public Color FillColor
		{
			get { return fillColor; }
			set
			{
				if( fillColor != value )
				{
					fillColor = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Description( "Gets/sets a value representing the color of the mark's border." ) ]
		public Color BorderColor
		{
			get { return borderColor; }
			set
			{
				if( borderColor != value )
				{
					borderColor = value;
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

	/// <summary>
	/// The labels of an axis, or the value labels of a series; Rotation, in degrees clockwise, turns
	/// the labels of the time axis.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartLabelSettings
	{
		private Control owner;
		private bool visible = true;
		/// <summary>
		/// Only Chart's time-axis labels read it; it is passed on as the turning angle.
		/// </summary>
		private float rotation = 0F;

		internal ChartLabelSettings( Control owner )
		{
			this.owner = owner;
		}

		[ Description( "Gets/sets a value representing whether the labels are drawn." ) ]
		[ DefaultValue( true ) ]
		public bool Visible
		{
			get { return visible; }
			set
			{
				if( visible != value )
				{
					visible = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		[ Description( "Gets/sets a value representing the angle of the labels, in degrees." ) ]
		[ DefaultValue( 0F ) ]
		public float Rotation
		{
			get { return rotation; }
			set
			{
				if( rotation != value )
				{
					rotation = value;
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

	/// <summary>
	/// The grid drawn at the major units of both axes.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartGridSettings
	{
		/// <summary>
		/// The single line setting serves both the horizontal and vertical grid lines.
		/// </summary>
		private ChartLineSettings line;

		internal ChartGridSettings( Control owner )
		{
			line = new ChartLineSettings( owner );
		}

		[ Description( "Determines the display settings for the grid lines." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLineSettings Line
		{
			get { return line; }
		}

		public override string ToString()
		{
			return "(" + GetType().Name + ")";
		}
	}

	/// <summary>
	/// The legend, listing each series with its line and mark right of the plot.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartLegendSettings
	{
		private Control owner;
		private ChartLineSettings border;
		/// <summary>
		/// Off by default, so a new chart draws no legend until this is set.
		/// </summary>
		private bool visible = false;

		internal ChartLegendSettings( Control owner )
		{
			this.owner = owner;
			// The border shares the owner, so border changes repaint the chart too.
			border = new ChartLineSettings( owner );
		}

		[ Description( "Determines the display settings for the border of the legend." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLineSettings Border
		{
			get { return border; }
		}

		[ Description( "Gets/sets a value representing whether the legend is shown." ) ]
		[ DefaultValue( false ) ]
		public bool Visible
		{
			get { return visible; }
			set
			{
				if( visible != value )
				{
					visible = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		public override string ToString()
		{
			return "(" + GetType().Name + ")";
		}
	}
}
