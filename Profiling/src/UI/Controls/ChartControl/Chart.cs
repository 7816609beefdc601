/*
 * Lays out and paints the chart by shrinking one rectangle as each part claims its room: title off
 * the top, legend off the right, value-axis title off the left, time labels and title off the
 * bottom, and value labels off the left of what remains. The settings objects are built with this
 * control as owner, so changing any of them invalidates it and leads back to OnPaint. Painting
 * also leaves state behind: plotArea and legendItems hold the last layout, and GetLegendItemAt and
 * OnMouseDown read them between paints. When auto scaling is on, each paint writes a fresh time
 * scale back into XAxis.Scale before laying out.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// A line chart of dated series: time runs along the X axis, values up the Y axis. It draws the
	/// title on top, the legend on the right, the axes with their labels and titles, then each series
	/// as a line with marks, and last hands the plot area to DrawChartOverlays.
	/// </summary>
	public class Chart : Control
	{
		/// <summary>
		/// Used as the side of every mark, as the least legend row height, and as the margin by
		/// which series clipping reaches past the plot.
		/// </summary>
		private const int markSize = 7;
		/// <summary>
		/// Length of major ticks on both axes; minor ticks use half of it.
		/// </summary>
		private const int tickSize = 4;
		/// <summary>
		/// Spacing, in pixels, kept around the client edge and between the title, legend, axis
		/// titles and plot.
		/// </summary>
		private const int gap = 6;
		/// <summary>
		/// The least room, in pixels, between two grid lines of the value axis.
		/// </summary>
		private const int minimumValueSpacing = 24;

		/// <summary>
		/// Each settings object is given this control as owner, so its setters call Invalidate
		/// here.
		/// </summary>
		private ChartData data;
		private ChartGridSettings grid;
		private ChartLegendSettings legend;
		private ChartTitleSettings title;
		private ChartTimeAxisSettings xAxis;
		private ChartValueAxisSettings yAxis;

		/// <summary>
		/// The plot area and the legend entries of the last paint, for hit-testing.
		/// </summary>
		private Rectangle plotArea = Rectangle.Empty;
		/// <summary>
		/// Holds one LegendItem per legend row of the last paint; it is cleared on every paint and
		/// stays empty while the legend is hidden or there are no series, so legend clicks then
		/// find nothing.
		/// </summary>
		private ArrayList legendItems = new ArrayList();

		/// <summary>
		/// Raised last in OnPaint, after the series, with drawing clipped to the plot area.
		/// </summary>
		public event DrawChartEventHandler DrawChartOverlays;
		public event LegendClickEventHandler LegendClick;

		public Chart()
		{
			// The layout depends on the client size, so ResizeRedraw repaints on resize; double
			// buffering keeps the many layered draws from flickering.
			SetStyle( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true );
			data = new ChartData( this );
			grid = new ChartGridSettings( this );
			legend = new ChartLegendSettings( this );
			title = new ChartTitleSettings( this );
			xAxis = new ChartTimeAxisSettings( this );
			yAxis = new ChartValueAxisSettings( this );
		}

		#region Properties

		[ Browsable( false ) ]
		public ChartData Data
		{
			get { return data; }
		}

		[ Description( "Determines the display settings for the grid." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartGridSettings Grid
		{
			get { return grid; }
		}

		[ Description( "Determines the display settings for the legend." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLegendSettings Legend
		{
			get { return legend; }
		}

		[ Description( "Determines the display settings for the title of the chart." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartTitleSettings Title
		{
			get { return title; }
		}

		[ Description( "Determines the display settings for the time axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartTimeAxisSettings XAxis
		{
			get { return xAxis; }
		}

		[ Description( "Determines the display settings for the value axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartValueAxisSettings YAxis
		{
			get { return yAxis; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// The series whose legend entry is at the point, as last painted, or null.
		/// </summary>
		public ChartSeriesSettings GetLegendItemAt( Point p )
		{
			// Rows never overlap, so the first match is the only one.
			foreach( LegendItem item in legendItems )
			{
				if( item.Bounds.Contains( p ) )
					return item.Series;
			}
			return null;
		}

		protected override void OnMouseDown( MouseEventArgs e )
		{
			// Raises LegendClick only when the press lands on a legend row and someone is
			// listening; the base handler always runs afterwards.
			ChartSeriesSettings series = GetLegendItemAt( new Point( e.X, e.Y ) );
			if( series != null && LegendClick != null )
				LegendClick( this, new LegendClickEventArgs( series ) );
			base.OnMouseDown( e );
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint( e );
			Graphics g = e.Graphics;

			// Runs on every paint, so hand-set time Minimum, Maximum, MajorUnit and MinorUnit are
			// overwritten whenever AutoScale is on.
			if( xAxis.Scale.AutoScale )
				AutoScaleTime();

			Rectangle r = ClientRectangle;
			// From here r is the space still free; each block below takes its share off one edge.
			r.Inflate( -gap, -gap );

			//	Title
			if( title.Text.Length > 0 )
			{
				SizeF size = g.MeasureString( title.Text, title.Font );
				// Centred over the free width, then its height plus a gap is taken off the top.
				DrawText( g, title.Text, title.Font, title.Color, r.X + ( r.Width - size.Width ) / 2, r.Y );
				r.Y += (int)size.Height + gap;
				r.Height -= (int)size.Height + gap;
			}

			//	Legend
			legendItems.Clear();
			int legendWidth = 0;
			if( legend.Visible && data.Count > 0 )
				legendWidth = DrawLegend( g, r ) + gap;
			r.Width -= legendWidth;

			//	Value axis title
			if( yAxis.Title.Text.Length > 0 )
			{
				SizeF size = g.MeasureString( yAxis.Title.Text, yAxis.Title.Font );
				// Turned -90 degrees so it reads bottom to top; it starts half its length below
				// the middle so it ends up centred, and its measured height becomes the width it
				// takes off the left.
				CustomGraphics.DrawRotatedString( g, yAxis.Title.Text, yAxis.Title.Font, yAxis.Title.Color, new PointF( r.X, r.Y + ( r.Height + size.Width ) / 2 ), -90F );
				r.X += (int)size.Height + gap;
				r.Width -= (int)size.Height + gap;
			}

			//	Time axis labels and title take the bottom
			DateTime min = xAxis.Scale.Minimum;
			// Whole base units from Minimum to Maximum, forced to at least 1 so MapTime never
			// divides by zero.
			int units = Math.Max( 1, CustomGraphics.GetTimeScaleUnitsInt32( this, xAxis.Scale.Maximum - min ) );
			int major = xAxis.Scale.MajorUnit;
			SizeF labelSize = SizeF.Empty;
			if( xAxis.Labels.Visible && major > 0 )
			{
				// Labels are measured before any drawing so the tallest one fixes how much room
				// the bottom needs.
				for( int u = 0; u <= units; u += major )
				{
					SizeF size = CustomGraphics.MeasureRotatedString( g, FormatTime( CustomGraphics.AddTimeScaleUnits( this, min, u ) ), Font, xAxis.Labels.Rotation );
					labelSize = new SizeF( Math.Max( labelSize.Width, size.Width ), Math.Max( labelSize.Height, size.Height ) );
				}
			}
			// Bottom room is tick length, a gap and the tallest label, plus the axis title's
			// height and a gap when there is a title.
			int bottom = tickSize + gap + (int)labelSize.Height;
			if( xAxis.Title.Text.Length > 0 )
			{
				SizeF size = g.MeasureString( xAxis.Title.Text, xAxis.Title.Font );
				DrawText( g, xAxis.Title.Text, xAxis.Title.Font, xAxis.Title.Color, r.X + ( r.Width - size.Width ) / 2, r.Bottom - size.Height );
				bottom += (int)size.Height + gap;
			}
			// If the bottom room uses up the height, nothing beyond the title and legend is drawn
			// and plotArea keeps its previous value.
			int plotHeight = r.Height - bottom;
			if( plotHeight <= 0 )
				return;

			//	Value scale, from the series shown
			decimal low = 0M;
			decimal high = 0M;
			foreach( ChartSeriesSettings series in data )
			{
				if( !series.Line.Visible )
					continue;
				foreach( ChartSeriesValue v in series.Values )
				{
					low = Math.Min( low, v.Value * series.Scale );
					high = Math.Max( high, v.Value * series.Scale );
				}
			}
			decimal factor = GetValueFactor( high - low, plotHeight );
			decimal step = Math.Max( 1, yAxis.Scale.MajorUnit ) * factor;
			decimal minorStep = Math.Max( 0, yAxis.Scale.MinorUnit ) * factor;
			decimal vmin = Math.Floor( low / step ) * step;
			// vmax is held at least one step above vmin, so MapValue's divisor is never zero, even
			// when every value is zero.
			decimal vmax = Math.Max( Math.Ceiling( high / step ) * step, vmin + step );

			int valueLabelWidth = 0;
			if( yAxis.Labels.Visible )
			{
				// Every label is measured first so the widest one fixes the left margin.
				for( decimal v = vmin; v <= vmax; v += step )
					valueLabelWidth = Math.Max( valueLabelWidth, (int)g.MeasureString( FormatValue( v ), Font ).Width );
			}
			int left = valueLabelWidth + tickSize + gap;
			// Turned labels run right past the last grid line, into the legend's column if need be.
			int right = Math.Max( gap, (int)labelSize.Width - legendWidth );
			// What remains after the left and right margins; a width of zero or less stops the
			// paint here.
			plotArea = new Rectangle( r.X + left, r.Y, r.Width - left - right, plotHeight );
			if( plotArea.Width <= 0 )
				return;

			using( Brush brush = new SolidBrush( SystemColors.Window ) )
			{
				g.FillRectangle( brush, plotArea );
			}

			//	Value axis grid, ticks and labels
			using( Pen gridPen = grid.Line.CreatePen() )
			using( Pen axisPen = new Pen( ForeColor ) )
			{
				// Minor ticks are half length on the outer side of the axis and get no grid lines
				// or labels; a MinorUnit of zero or less turns them off.
				if( minorStep > 0 )
				{
					for( decimal v = vmin; v <= vmax; v += minorStep )
					{
						int y = MapValue( v, vmin, vmax );
						g.DrawLine( axisPen, plotArea.X - tickSize / 2, y, plotArea.X, y );
					}
				}
				// Decimal steps add exactly, so the loop lands on vmax and its label is drawn.
				for( decimal v = vmin; v <= vmax; v += step )
				{
					int y = MapValue( v, vmin, vmax );
					if( grid.Line.Visible )
						g.DrawLine( gridPen, plotArea.X, y, plotArea.Right, y );
					g.DrawLine( axisPen, plotArea.X - tickSize, y, plotArea.X, y );
					if( yAxis.Labels.Visible )
					{
						string text = FormatValue( v );
						SizeF size = g.MeasureString( text, Font );
						DrawText( g, text, Font, ForeColor, plotArea.X - tickSize - size.Width, y - size.Height / 2 );
					}
				}

				//	Time axis grid, ticks and labels
				int minor = xAxis.Scale.MinorUnit;
				if( minor > 0 )
				{
					for( int u = 0; u <= units; u += minor )
					{
						// Minor time ticks hang half a tick below the axis; a MinorUnit of zero or
						// less turns them off.
						int x = MapTime( CustomGraphics.AddTimeScaleUnits( this, min, u ), min, units );
						g.DrawLine( axisPen, x, plotArea.Bottom, x, plotArea.Bottom + tickSize / 2 );
					}
				}
				if( major > 0 )
				{
					for( int u = 0; u <= units; u += major )
					{
						DateTime t = CustomGraphics.AddTimeScaleUnits( this, min, u );
						int x = MapTime( t, min, units );
						if( grid.Line.Visible )
							g.DrawLine( gridPen, x, plotArea.Y, x, plotArea.Bottom );
						g.DrawLine( axisPen, x, plotArea.Bottom, x, plotArea.Bottom + tickSize );
						if( xAxis.Labels.Visible )
							CustomGraphics.DrawRotatedString( g, FormatTime( t ), Font, ForeColor, new PointF( x, plotArea.Bottom + tickSize + 2 ), xAxis.Labels.Rotation );
					}
				}

				g.DrawLine( axisPen, plotArea.X, plotArea.Y, plotArea.X, plotArea.Bottom );
				g.DrawLine( axisPen, plotArea.X, plotArea.Bottom, plotArea.Right, plotArea.Bottom );
			}

			//	Series
			Region clip = g.Clip;
			Rectangle seriesArea = plotArea;
			// Widened by a mark size so marks at the plot's edge are not cut in half.
			seriesArea.Inflate( markSize, markSize );
			g.SetClip( seriesArea );
			foreach( ChartSeriesSettings series in data )
			{
				if( series.Line.Visible && series.Values.Count > 0 )
					DrawSeries( g, series, min, units, vmin, vmax );
			}

			//	Overlays
			g.SetClip( plotArea );
			if( DrawChartOverlays != null )
				DrawChartOverlays( this, new DrawChartEventArgs( g, new MeasureChartEventArgs( g, plotArea ) ) );
			g.Clip = clip;
		}

		private void DrawSeries( Graphics g, ChartSeriesSettings series, DateTime min, int units, decimal vmin, decimal vmax )
		{
			// Points follow the stored order of the values, not their dates.
			Point[] points = new Point[series.Values.Count];
			for( int i = 0; i < points.Length; i++ )
			{
				ChartSeriesValue v = series.Values[i];
				points[i] = new Point( MapTime( v.Date, min, units ), MapValue( v.Value * series.Scale, vmin, vmax ) );
			}

			// Projections run from each point down to the time axis and left to the value axis.
			if( series.Projections.Visible )
			{
				using( Pen pen = series.Projections.CreatePen() )
				{
					foreach( Point p in points )
					{
						g.DrawLine( pen, p.X, p.Y, p.X, plotArea.Bottom );
						g.DrawLine( pen, plotArea.X, p.Y, p.X, p.Y );
					}
				}
			}

			// DrawLines needs two points, so a single value gets only its mark.
			if( points.Length > 1 )
			{
				using( Pen pen = series.Line.CreatePen() )
				{
					g.DrawLines( pen, points );
				}
			}

			for( int i = 0; i < points.Length; i++ )
			{
				CustomGraphics.DrawMark( g, series.Mark.Shape, points[i], markSize, series.Mark.FillColor, series.Mark.BorderColor );
				if( series.Labels.Visible )
				{
					// The label shows the stored value, before Scale is applied, while the point
					// sits at the scaled value.
					string text = FormatValue( series.Values[i].Value );
					SizeF size = g.MeasureString( text, Font );
					// Centred over the mark, with its bottom at the mark's top edge.
					DrawText( g, text, Font, series.Line.Color, points[i].X - size.Width / 2, points[i].Y - markSize / 2 - size.Height );
				}
			}
		}

		/// <summary>
		/// Draws the legend at the top right of the area and returns its width. Each entry shows the
		/// series' line and mark, its title, and its scale where that is not 1.
		/// </summary>
		private int DrawLegend( Graphics g, Rectangle r )
		{
			// Length in pixels of the sample line in each row.
			const int sample = 24;
			string[] texts = new string[data.Count];
			int textWidth = 0;
			int rowHeight = markSize;
			for( int i = 0; i < data.Count; i++ )
			{
				ChartSeriesSettings series = data[i];
				texts[i] = series.Title.Text;
				// A series with Scale 2.5 is listed as its title followed by " (x2.5)".
				if( series.Scale != 1M )
					texts[i] += " (x" + FormatValue( series.Scale ) + ")";
				SizeF size = g.MeasureString( texts[i], series.Title.Font );
				// Widths are rounded up by one pixel and heights get two pixels of room so text is
				// not clipped.
				textWidth = Math.Max( textWidth, (int)size.Width + 1 );
				rowHeight = Math.Max( rowHeight, (int)size.Height + 2 );
			}

			// Width is the text, the sample and three gaps (before the sample, after it, after the
			// text); height is all rows plus a gap above and below.
			Rectangle box = new Rectangle( r.Right - textWidth - sample - 3 * gap, r.Y, textWidth + sample + 3 * gap, data.Count * rowHeight + 2 * gap );
			using( Brush brush = new SolidBrush( SystemColors.Window ) )
			{
				g.FillRectangle( brush, box );
			}
			if( legend.Border.Visible )
			{
				using( Pen pen = legend.Border.CreatePen() )
				{
					g.DrawRectangle( pen, box );
				}
			}

			for( int i = 0; i < data.Count; i++ )
			{
				ChartSeriesSettings series = data[i];
				// Each row is inset one pixel from the box sides and also serves as the click
				// area.
				Rectangle row = new Rectangle( box.X + 1, box.Y + gap + i * rowHeight, box.Width - 2, rowHeight );
				int y = row.Y + rowHeight / 2;
				using( Pen pen = series.Line.CreatePen() )
				{
					g.DrawLine( pen, row.X + gap, y, row.X + gap + sample, y );
				}
				CustomGraphics.DrawMark( g, series.Mark.Shape, new Point( row.X + gap + sample / 2, y ), markSize, series.Mark.FillColor, series.Mark.BorderColor );
				// Series with a hidden line stay listed and clickable, only greyed.
				Color color = series.Line.Visible ? series.Title.Color : SystemColors.GrayText;
				DrawText( g, texts[i], series.Title.Font, color, row.X + 2 * gap + sample, row.Y + 1 );
				legendItems.Add( new LegendItem( row, series ) );
			}
			return box.Width;
		}

		/// <summary>
		/// Sets the time scale to cover every value of every series: the base unit is the largest
		/// one the span holds at least twice; the major unit is the first of a few round steps that
		/// gives at most ten divisions; the minimum is aligned to a major unit.
		/// </summary>
		private void AutoScaleTime()
		{
			// Starting from the extremes means any value replaces them; with no values at all low
			// stays above high and the scale is left unchanged.
			DateTime low = DateTime.MaxValue;
			DateTime high = DateTime.MinValue;
			foreach( ChartSeriesSettings series in data )
			{
				foreach( ChartSeriesValue v in series.Values )
				{
					if( v.Date < low )
						low = v.Date;
					if( v.Date > high )
						high = v.Date;
				}
			}
			if( low > high )
				return;

			TimeSpan span = high - low;
			ChartTimeScaleSettings scale = xAxis.Scale;
			int[] steps;
			// The base unit is chosen by span: two days or more gives days, two hours or more
			// gives hours, two minutes or more gives minutes, and anything shorter gives seconds.
			if( span.TotalDays >= 2 )
			{
				scale.BaseUnit = ChartTimeUnits.Days;
				steps = new int[] { 1, 2, 7, 14 };
			}
			else if( span.TotalHours >= 2 )
			{
				scale.BaseUnit = ChartTimeUnits.Hours;
				steps = new int[] { 1, 2, 3, 6, 12 };
			}
			else
			{
				scale.BaseUnit = span.TotalMinutes >= 2 ? ChartTimeUnits.Minutes : ChartTimeUnits.Seconds;
				steps = new int[] { 1, 2, 5, 10, 15, 30 };
			}

			double count = CustomGraphics.GetTimeScaleUnitsDouble( this, span );
			int major = steps[0];
			// Walks the step table until at most ten divisions remain, then keeps doubling: a
			// count of 45 with steps 1, 2, 5 passes 45, 22.5 and stops at 5 (9 divisions); a count
			// of 400 in days passes 1, 2, 7, 14, 28 and stops at 56.
			for( int i = 1; count / major > 10; i++ )
				major = i < steps.Length ? steps[i] : major * 2;

			DateTime min;
			// Day scales start at midnight of the earliest date.
			if( scale.BaseUnit == ChartTimeUnits.Days )
				min = low.Date;
			else
			{
				// One major step's length in ticks; min is low rounded down to a multiple of it,
				// so with a five-minute step 10:37:20 becomes 10:35:00.
				long ticks = CustomGraphics.AddTimeScaleUnits( this, DateTime.MinValue, major ).Ticks;
				min = new DateTime( low.Ticks - low.Ticks % ticks );
			}
			int units = CustomGraphics.GetTimeScaleUnitsInt32( this, high - min );
			// Rounds up to whole major steps, at least one: 23 units with a major of 5 gives 5
			// steps, so Maximum is Minimum plus 25 units.
			int majors = Math.Max( 1, ( units + major - 1 ) / major );

			scale.Minimum = min;
			scale.Maximum = CustomGraphics.AddTimeScaleUnits( this, min, majors * major );
			scale.MajorUnit = major;
			// Majors of 5, 10, 15 and 30 get a fifth of themselves as minor unit (1, 2, 3, 6);
			// other majors above 1 get 1; a major of 1 gets 0, which draws no minor ticks.
			scale.MinorUnit = major % 5 == 0 ? major / 5 : ( major > 1 ? 1 : 0 );
		}

		/// <summary>
		/// The power of ten times 1, 2 or 5 that the value axis' units are taken by, so that major
		/// grid lines lie at least minimumValueSpacing pixels apart.
		/// </summary>
		private decimal GetValueFactor( decimal range, int height )
		{
			// Ends once range / (major * factor) * minimumValueSpacing fits the height; the factor
			// is never below 1, and a zero range returns 1 at once.
			decimal major = Math.Max( 1, yAxis.Scale.MajorUnit );
			int[] multipliers = new int[] { 1, 2, 5 };
			for( decimal power = 1M; ; power *= 10 )
			{
				foreach( int m in multipliers )
				{
					if( range / ( major * m * power ) * minimumValueSpacing <= height )
						return m * power;
				}
			}
		}

		/// <summary>
		/// The same mapping GradientAnomalyOverlay uses: the axis spans a whole number of base
		/// units over the plot's width.
		/// </summary>
		private int MapTime( DateTime t, DateTime min, int units )
		{
			// Fraction of the axis span, floored into pixels: 6 units of 24 on a 480-pixel plot
			// lands at X + 120.
			double scaled = CustomGraphics.GetTimeScaleUnitsDouble( this, t - min ) / units;
			return plotArea.X + (int)Math.Floor( scaled * plotArea.Width );
		}

		private int MapValue( decimal v, decimal vmin, decimal vmax )
		{
			// Screen Y grows downward, so vmin maps to Bottom and vmax to the top: 20 on 0 to 100
			// over 200 pixels is Bottom - 40.
			return plotArea.Bottom - (int)Math.Round( (double)( ( v - vmin ) / ( vmax - vmin ) ) * plotArea.Height );
		}

		private string FormatTime( DateTime t )
		{
			// Label detail follows the base unit, and all formats come from the current culture.
			switch( xAxis.Scale.BaseUnit )
			{
				case ChartTimeUnits.Seconds:
					return t.ToLongTimeString();
				case ChartTimeUnits.Minutes:
					return t.ToShortTimeString();
				case ChartTimeUnits.Hours:
					return t.ToShortDateString() + " " + t.ToShortTimeString();
				default:
					return t.ToShortDateString();
			}
		}

		private static string FormatValue( decimal v )
		{
			// Up to two decimals, trailing zeros dropped: 3 gives "3", 2.5 gives "2.5", 1.234
			// gives "1.23".
			return v.ToString( "0.##" );
		}

		private static void DrawText( Graphics g, string text, Font font, Color color, float x, float y )
		{
			using( Brush brush = new SolidBrush( color ) )
			{
				g.DrawString( text, font, brush, x, y );
			}
		}

		#endregion

		/// <summary>
		/// One legend row's rectangle and its series, as last painted.
		/// </summary>
		private class LegendItem
		{
			public Rectangle Bounds;
			public ChartSeriesSettings Series;

			public LegendItem( Rectangle bounds, ChartSeriesSettings series )
			{
				Bounds = bounds;
				Series = series;
			}
		}
	}
}
