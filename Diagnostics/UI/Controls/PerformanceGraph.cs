/*
 * A line graph control that samples on a timer. Each tick raises GatherChartInfo with fresh arrays
 * holding one value and one colour per source, keeps the filled values as the newest sample, and
 * repaints. The timer runs only while the window handle exists. Painting draws grid lines, then
 * one polyline per source with the newest sample at the right edge, scaled to the largest value
 * held.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// Filled in by GatherChartInfo handlers: one value and one line colour per source.
	/// </summary>
	public class GatherChartInfoEventArgs : EventArgs
	{
		private int[] value;
		private Color[] graphColor;

		public GatherChartInfoEventArgs( int[] value, Color[] graphColor )
		{
			this.value = value;
			this.graphColor = graphColor;
		}

		public int[] Value
		{
			get { return value; }
		}

		public Color[] GraphColor
		{
			get { return graphColor; }
		}
	}

	public delegate void GatherChartInfoEventHandler( object sender, GatherChartInfoEventArgs e );

	/// <summary>
	/// A live line graph: every Interval milliseconds it gathers one value per source through
	/// GatherChartInfo and scrolls the lines one step left, scaled to the largest value shown.
	/// </summary>
	public class PerformanceGraph : Control
	{
		/// <summary>
		/// Step is the horizontal spacing between samples and also how far the vertical grid lines
		/// shift each tick; GridSize is the spacing of the grid lines.
		/// </summary>
		private const int Step = 3;
		private const int GridSize = 12;

		private Color graphColor = Color.Green;
		private Color unitColor = Color.DarkGray;
		private int sources = 1;
		private Timer timer = new Timer();
		// One int[] of values per sample, oldest first; the colours of the latest sample.
		private ArrayList samples = new ArrayList();
		private Color[] colors = new Color[0];
		private int offset;

		public event GatherChartInfoEventHandler GatherChartInfo;

		public PerformanceGraph()
		{
			SetStyle( ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.DoubleBuffer | ControlStyles.ResizeRedraw, true );
			BackColor = Color.Black;
			timer.Interval = 1000;
			timer.Tick += new EventHandler( TimerTick );
		}

		public Color GraphColor
		{
			get { return graphColor; }
			set { graphColor = value; Invalidate(); }
		}

		public Color UnitColor
		{
			get { return unitColor; }
			set { unitColor = value; Invalidate(); }
		}

		/// <summary>
		/// Milliseconds between samples.
		/// </summary>
		public long Interval
		{
			get { return timer.Interval; }
			set { timer.Interval = (int)value; }
		}

		/// <summary>
		/// Number of lines drawn.
		/// </summary>
		public int Sources
		{
			get { return sources; }
			// Changing the source count drops all samples, since the older arrays have the old
			// length.
			set { sources = value; samples.Clear(); }
		}

		protected override void OnHandleCreated( EventArgs e )
		{
			base.OnHandleCreated( e );
			timer.Start();
		}

		protected override void OnHandleDestroyed( EventArgs e )
		{
			timer.Stop();
			base.OnHandleDestroyed( e );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
				timer.Dispose();
			base.Dispose( disposing );
		}

		private void TimerTick( object sender, EventArgs e )
		{
			// Values start at zero and colours at GraphColor, so a source that no handler fills
			// draws a flat line in the default colour.
			int[] values = new int[sources];
			Color[] graphColors = new Color[sources];
			for( int i = 0; i < sources; i++ )
				graphColors[i] = graphColor;

			if( GatherChartInfo != null )
				GatherChartInfo( this, new GatherChartInfoEventArgs( values, graphColors ) );

			samples.Add( values );
			colors = graphColors;
			// Only as many samples as span the width are kept, plus two so the line reaches the
			// left edge. At a width of 300 that is 102 samples, with the oldest drawn at x = -4.
			int capacity = Width / Step + 2;
			if( samples.Count > capacity )
				samples.RemoveRange( 0, samples.Count - capacity );
			// The grid offset advances by Step each tick and wraps at GridSize, so the vertical
			// lines shift and repeat every four ticks.
			offset = ( offset + Step ) % GridSize;
			Invalidate();
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			using( Pen unitPen = new Pen( unitColor ) )
			{
				for( int x = Width - 1 - ( GridSize - offset ); x >= 0; x -= GridSize )
					g.DrawLine( unitPen, x, 0, x, Height );
				for( int y = Height - 1; y >= 0; y -= GridSize )
					g.DrawLine( unitPen, 0, y, Width, y );
			}

			// The scale starts at 1, so it never divides by zero. The largest value across all
			// kept samples and sources maps to 2 pixels from the top, and zero maps to 2 pixels
			// above the bottom.
			int max = 1;
			foreach( int[] values in samples )
			{
				foreach( int value in values )
					max = Math.Max( max, value );
			}

			for( int source = 0; source < sources && source < colors.Length; source++ )
			{
				// DrawLines needs at least two points, so a single sample draws no line.
				if( samples.Count < 2 )
					break;
				Point[] points = new Point[samples.Count];
				for( int i = 0; i < samples.Count; i++ )
				{
					int[] values = (int[])samples[i];
					int x = Width - 1 - ( samples.Count - 1 - i ) * Step;
					// The product is taken as long so that a large value times the height can't
					// overflow int before the division.
					int y = Height - 2 - (int)( (long)values[source] * ( Height - 4 ) / max );
					points[i] = new Point( x, y );
				}
				using( Pen pen = new Pen( colors[source] ) )
				{
					g.DrawLines( pen, points );
				}
			}
		}
	}
}
