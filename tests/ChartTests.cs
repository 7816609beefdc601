/*
 * Drives the chart control inside a real form and checks its output by reading pixels of the
 * rendered bitmap. CreateChart and CreateSeries build the chart and its series the same way the
 * event chart form does. Draw renders the chart, and Extent measures where one colour landed
 * inside the plot rectangle captured from the DrawChartOverlays event. The drawing test then feeds
 * mouse events through protected Control methods by reflection to check legend hit-testing, legend
 * clicks and the overlay's drag selection. The theory checks the time-scale unit helpers for each
 * base unit.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Brareza.Profiling.UI.Controls.ChartControl;
using Xunit;

namespace Brareza.Tests
{
	public class ChartTests
	{
		/// <summary>
		/// Start of the hour the test data covers; series times, axis bounds and the drag selection
		/// are all counted from it.
		/// </summary>
		static readonly DateTime t0 = new DateTime( 2026, 3, 2, 10, 0, 0 );

		// The chart as EventChartForm.InitializeComponent sets it up.
		static Chart CreateChart()
		{
			Chart chart = new Chart();
			chart.Dock = DockStyle.Fill;
			chart.Grid.Line.Color = SystemColors.ControlLight;
			chart.Legend.Border.Color = SystemColors.ControlLight;
			chart.Legend.Visible = true;
			chart.Size = new Size( 800, 533 );
			chart.Title.Font = new Font( "Tahoma", 8.25F, FontStyle.Bold );
			chart.Title.Text = "Duration (ms) Vs. Time";
			chart.XAxis.Labels.Rotation = 45F;
			chart.XAxis.Scale.BaseUnit = ChartTimeUnits.Hours;
			chart.XAxis.Scale.MajorUnit = 2;
			// A fixed range unrelated to the test data; the drawing test expects the chart to
			// replace it with the range of its values.
			chart.XAxis.Scale.Maximum = new DateTime( 2006, 1, 13, 13, 51, 14, 349 );
			chart.XAxis.Scale.Minimum = new DateTime( 2006, 1, 12, 13, 51, 14, 349 );
			chart.XAxis.Scale.MinorUnit = 0;
			chart.XAxis.Title.Text = "Time";
			chart.YAxis.Scale.MajorUnit = 10;
			chart.YAxis.Scale.MinorUnit = 1;
			chart.YAxis.Title.Text = "Duration (ms)";
			return chart;
		}

		// A series as EventChartForm.CreateSeriesSettings makes it.
		static ChartSeriesSettings CreateSeries( string name, Color c )
		{
			ChartSeriesSettings s = new ChartSeriesSettings();
			s.Title.Text = name;
			s.Mark.Shape = ChartMarkShapes.Diamond;
			s.Mark.FillColor = c;
			s.Mark.BorderColor = c;
			s.Labels.Visible = false;
			s.Projections.Visible = false;
			s.Line.Color = c;
			return s;
		}

		/// <summary>
		/// Calls a protected Control mouse handler by name through reflection. The call dispatches
		/// to the chart's override, so the chart reacts as it would to a one-click event at (x, y).
		/// </summary>
		static void Mouse( Chart chart, string method, MouseButtons button, int x, int y )
		{
			typeof( Control ).GetMethod( method, BindingFlags.NonPublic | BindingFlags.Instance )
				.Invoke( chart, new object[] { new MouseEventArgs( button, 1, x, y, 0 ) } );
		}

		static Bitmap Draw( Chart chart )
		{
			// Draws the whole control, not just the plot, so the legend area is in the bitmap too.
			Bitmap bitmap = new Bitmap( chart.Width, chart.Height );
			chart.DrawToBitmap( bitmap, new Rectangle( 0, 0, chart.Width, chart.Height ) );
			return bitmap;
		}

		/// <summary>
		/// Loose thresholds let antialiased edges of the pure red and blue lines still match, while
		/// greys, white and light shading do not.
		/// </summary>
		static bool IsRed( Color p ) { return p.R > 200 && p.G < 60 && p.B < 60; }
		static bool IsBlue( Color p ) { return p.B > 200 && p.R < 60 && p.G < 60; }

		// Leftmost and rightmost column, and mean row, of the pixels of one colour in the plot.
		static Rectangle Extent( Bitmap bmp, Rectangle plot, Func<Color, bool> match, out double meanY )
		{
			// Scans five pixels past each side of the plot so marks centred on the edges count.
			// The returned rectangle holds only the horizontal span; its Right equals maxX because
			// Width is maxX - minX.
			int minX = int.MaxValue, maxX = int.MinValue, n = 0;
			double sumY = 0;
			for( int x = plot.X - 5; x <= plot.Right + 5; x++ )
				for( int y = plot.Y; y <= plot.Bottom; y++ )
					if( match( bmp.GetPixel( x, y ) ) )
					{
						minX = Math.Min( minX, x );
						maxX = Math.Max( maxX, x );
						sumY += y;
						n++;
					}
			// With no match, minX would stay at int.MaxValue and the mean would divide by zero, so
			// the method fails here first.
			Assert.True( n > 0, "series not drawn" );
			meanY = sumY / n;
			return new Rectangle( minX, 0, maxX - minX, 0 );
		}

		[Fact]
		public void DrawsTwoSeriesWithLegendAndOverlay()
		{
			using( Form form = new Form() )
			{
				form.ClientSize = new Size( 800, 533 );
				Chart chart = CreateChart();
				form.Controls.Add( chart );
				// Attaching the overlay to the chart is what lets the later drag produce a
				// selection.
				GradientAnomalyOverlay overlay = new GradientAnomalyOverlay();
				overlay.Chart = chart;

				// Red: 370 for the first 24 minutes; blue: 90 drawn at scale 2 for the hour.
				ChartSeriesSettings red = CreateSeries( "Client Configuration", Color.Red );
				ChartSeriesSettings blue = CreateSeries( "Basic Inventory Capture", Color.Blue );
				// Blue's 90 is drawn as 180, so its line sits below red's 370, close to half its
				// height.
				blue.Scale = 2;
				// Eleven points six minutes apart span 0 to 60 minutes; red gets only i = 0..4,
				// that is 0 to 24 minutes.
				for( int i = 0; i <= 10; i++ )
				{
					if( i <= 4 )
						red.Values.Add( new ChartSeriesValue( t0.AddMinutes( i * 6 ), 370 ) );
					blue.Values.Add( new ChartSeriesValue( t0.AddMinutes( i * 6 ), 90 ) );
				}
				chart.Data.Add( red );
				chart.Data.Add( blue );

				Rectangle plot = Rectangle.Empty;
				// The plot rectangle is only known from the draw event, so it is captured here and
				// filled during the paint that DoEvents runs.
				chart.DrawChartOverlays += delegate( object sender, DrawChartEventArgs e ) { plot = e.Bounds; };
				form.Show();
				// Pumps the show and paint messages so the chart has laid out and raised
				// DrawChartOverlays before anything is measured.
				Application.DoEvents();
				Bitmap bmp = Draw( chart );

				// The time axis covers the values; red spans its first 24 of 60 minutes.
				Assert.Equal( t0, chart.XAxis.Scale.Minimum );
				Assert.Equal( t0.AddHours( 1 ), chart.XAxis.Scale.Maximum );
				Assert.True( plot.Width > 400 && plot.Height > 300 );
				double redY, blueY;
				Rectangle r = Extent( bmp, plot, IsRed, out redY );
				Rectangle b = Extent( bmp, plot, IsBlue, out blueY );
				Assert.InRange( r.Left, plot.X - 4, plot.X + 1 );
				// 24 of 60 minutes is two fifths of the width. With a 600-pixel plot, red should
				// end near plot.X + 240, allowing 1 pixel short and 4 over for the diamond mark.
				Assert.InRange( r.Right, plot.X + plot.Width * 2 / 5 - 1, plot.X + plot.Width * 2 / 5 + 4 );
				Assert.InRange( b.Right, plot.Right - 1, plot.Right + 4 );
				// Both from a zero baseline: 370 against 180.
				Assert.InRange( ( plot.Bottom - redY ) / ( plot.Bottom - blueY ), 370.0 / 180 - 0.05, 370.0 / 180 + 0.05 );

				// The legend lists both; a click on an entry reports its series.
				ChartSeriesSettings clicked = null;
				chart.LegendClick += delegate( object sender, LegendClickEventArgs e ) { clicked = e.Series; };
				Point bluePoint = Point.Empty;
				bool redFound = false;
				// Scans right of the plot in 2-pixel steps for legend hits; any red hit counts,
				// and the last blue hit becomes the point to click.
				for( int x = plot.Right; x < chart.Width; x += 2 )
					for( int y = 0; y < chart.Height; y += 2 )
					{
						ChartSeriesSettings s = chart.GetLegendItemAt( new Point( x, y ) );
						redFound |= s == red;
						if( s == blue )
							bluePoint = new Point( x, y );
					}
				Assert.True( redFound );
				// The middle of the plot holds no legend entry.
				Assert.Null( chart.GetLegendItemAt( new Point( plot.X + plot.Width / 2, plot.Y + plot.Height / 2 ) ) );
				Mouse( chart, "OnMouseDown", MouseButtons.Left, bluePoint.X, bluePoint.Y );
				Assert.Same( blue, clicked );

				// A drag over the second quarter of the plot selects 15 to 30 minutes and is shaded.
				int x1 = plot.X + plot.Width / 4, x2 = plot.X + plot.Width / 2, ty = plot.Y + 5;
				Mouse( chart, "OnMouseDown", MouseButtons.Left, x1, ty );
				Mouse( chart, "OnMouseMove", MouseButtons.Left, x2, ty );
				Mouse( chart, "OnMouseUp", MouseButtons.Left, x2, ty );
				// One pixel's worth of time, used as the tolerance for mapping a mouse X back to a
				// time: for a 600-pixel plot, one hour over 600 is 6 seconds.
				TimeSpan pixel = TimeSpan.FromTicks( TimeSpan.FromHours( 1 ).Ticks / plot.Width );
				Assert.InRange( overlay.SelectionStart, t0.AddMinutes( 15 ) - pixel, t0.AddMinutes( 15 ) + pixel );
				Assert.InRange( overlay.SelectionEnd, t0.AddMinutes( 30 ) - pixel, t0.AddMinutes( 30 ) + pixel );
				bmp = Draw( chart );
				// The midpoint of the drag should be tinted blue, while a point 10 pixels right of
				// the drag's end should be neutral grey or white.
				Color inside = bmp.GetPixel( ( x1 + x2 ) / 2 + 1, ty );
				Color outside = bmp.GetPixel( x2 + 10, ty );
				Assert.True( inside.B - inside.R > 40, inside.ToString() );
				Assert.True( Math.Abs( outside.B - outside.R ) < 10, outside.ToString() );
			}
		}

		[Theory]
		[InlineData( ChartTimeUnits.Seconds, 5400.0 )]
		[InlineData( ChartTimeUnits.Minutes, 90.0 )]
		[InlineData( ChartTimeUnits.Hours, 1.5 )]
		[InlineData( ChartTimeUnits.Days, 1.5 / 24 )]
		public void TimeScaleUnitsFollowTheBaseUnit( ChartTimeUnits unit, double units )
		{
			// The chart is never shown here; the helpers only read the X axis base unit from it.
			Chart chart = new Chart();
			chart.XAxis.Scale.BaseUnit = unit;
			TimeSpan span = TimeSpan.FromMinutes( 90 );

			// 90 minutes expressed in Seconds, Minutes, Hours or Days gives 5400, 90, 1.5 or
			// 0.0625, compared to 9 decimal places.
			Assert.Equal( units, CustomGraphics.GetTimeScaleUnitsDouble( chart, span ), 9 );
			// A started unit counts whole; whole units stay as they are.
			Assert.Equal( (int)Math.Ceiling( units ), CustomGraphics.GetTimeScaleUnitsInt32( chart, span ) );
			// Round trip: adding 3 units to t0 and measuring the difference gives back exactly 3,
			// whatever the unit.
			Assert.Equal( 3, CustomGraphics.GetTimeScaleUnitsInt32( chart, CustomGraphics.AddTimeScaleUnits( chart, t0, 3 ) - t0 ) );
			// A fractional count works too: 1.5 hours or 0.0625 days from t0 both land 90 minutes
			// later.
			Assert.Equal( t0 + span, CustomGraphics.AddTimeScaleUnits( chart, t0, units ) );
		}
	}
}
