using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// Time-scale arithmetic and drawing helpers shared by the chart and its overlays. Spans of time
	/// are counted in the base unit of the chart's time axis.
	/// </summary>
	public sealed class CustomGraphics
	{
		private CustomGraphics()
		{
		}

		/// <summary>
		/// The span in base units of the chart's time axis, with the fraction of a unit.
		/// </summary>
		public static double GetTimeScaleUnitsDouble( Chart chart, TimeSpan span )
		{
			switch( chart.XAxis.Scale.BaseUnit )
			{
				case ChartTimeUnits.Seconds:
					return span.TotalSeconds;
				case ChartTimeUnits.Minutes:
					return span.TotalMinutes;
				case ChartTimeUnits.Hours:
					return span.TotalHours;
				default:
					return span.TotalDays;
			}
		}

		/// <summary>
		/// The span in whole base units; a started unit counts as a whole one, so an axis of this many
		/// units covers the span.
		/// </summary>
		public static int GetTimeScaleUnitsInt32( Chart chart, TimeSpan span )
		{
			return (int)Math.Ceiling( GetTimeScaleUnitsDouble( chart, span ) );
		}

		/// <summary>
		/// The date the given number of base units after the given date.
		/// </summary>
		public static DateTime AddTimeScaleUnits( Chart chart, DateTime date, double units )
		{
			switch( chart.XAxis.Scale.BaseUnit )
			{
				case ChartTimeUnits.Seconds:
					return date.AddSeconds( units );
				case ChartTimeUnits.Minutes:
					return date.AddMinutes( units );
				case ChartTimeUnits.Hours:
					return date.AddHours( units );
				default:
					return date.AddDays( units );
			}
		}

		/// <summary>
		/// Draws a mark of the given shape centred on the point.
		/// </summary>
		public static void DrawMark( Graphics g, ChartMarkShapes shape, Point p, int size, Color fillColor, Color borderColor )
		{
			int h = size / 2;
			Point[] points;
			switch( shape )
			{
				case ChartMarkShapes.Circle:
				case ChartMarkShapes.Square:
					Rectangle r = new Rectangle( p.X - h, p.Y - h, size, size );
					using( Brush brush = new SolidBrush( fillColor ) )
					using( Pen pen = new Pen( borderColor ) )
					{
						if( shape == ChartMarkShapes.Circle )
						{
							g.FillEllipse( brush, r );
							g.DrawEllipse( pen, r );
						}
						else
						{
							g.FillRectangle( brush, r );
							g.DrawRectangle( pen, r );
						}
					}
					return;
				case ChartMarkShapes.Diamond:
					points = new Point[] { new Point( p.X, p.Y - h ), new Point( p.X + h, p.Y ), new Point( p.X, p.Y + h ), new Point( p.X - h, p.Y ) };
					break;
				case ChartMarkShapes.Triangle:
					points = new Point[] { new Point( p.X, p.Y - h ), new Point( p.X + h, p.Y + h ), new Point( p.X - h, p.Y + h ) };
					break;
				default:
					return;
			}
			using( Brush brush = new SolidBrush( fillColor ) )
			using( Pen pen = new Pen( borderColor ) )
			{
				g.FillPolygon( brush, points );
				g.DrawPolygon( pen, points );
			}
		}

		/// <summary>
		/// The width and height a text takes when turned by the angle, in degrees.
		/// </summary>
		public static SizeF MeasureRotatedString( Graphics g, string text, Font font, float angle )
		{
			SizeF size = g.MeasureString( text, font );
			double a = angle * Math.PI / 180;
			double cos = Math.Abs( Math.Cos( a ) );
			double sin = Math.Abs( Math.Sin( a ) );
			return new SizeF( (float)( size.Width * cos + size.Height * sin ), (float)( size.Width * sin + size.Height * cos ) );
		}

		/// <summary>
		/// Draws a text turned by the angle, in degrees, about its top left corner at the point.
		/// </summary>
		public static void DrawRotatedString( Graphics g, string text, Font font, Color color, PointF p, float angle )
		{
			GraphicsState state = g.Save();
			g.TranslateTransform( p.X, p.Y );
			g.RotateTransform( angle );
			using( Brush brush = new SolidBrush( color ) )
			{
				g.DrawString( text, font, brush, 0, 0 );
			}
			g.Restore( state );
		}
	}
}
