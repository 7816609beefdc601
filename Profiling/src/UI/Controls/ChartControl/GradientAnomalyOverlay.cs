/*
 * Draws shaded overlays on a Chart and lets the user drag-select a time range on it. Setting Chart
 * moves the drawing and mouse handlers from the old chart to the new one. On each overlay paint it
 * records the plot bounds, scans the series held in activeItems for slope-based anomalies, shades
 * them in each series' colour, then shades the current selection. Mouse down, move and up update
 * selectionStart and selectionEnd, mapping pixel x to time with the same linear axis scaling the
 * drawing uses, and invalidate the chart to repaint.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	public class GradientAnomalyOverlay
	{
        /// <summary>
        /// A series is examined for anomalies only when it is a key in this table.
        /// </summary>
        private Hashtable activeItems = new Hashtable();
		private Chart chart;

		/// <summary>
		/// The delegates are created once and kept, so the same instances can be removed in
		/// DetachChart.
		/// </summary>
		private DrawChartEventHandler drawChartOverlaysHandler;
		private MouseEventHandler mouseDownHandler;
		private MouseEventHandler mouseUpHandler;
		private MouseEventHandler mouseMoveHandler;
        private LegendClickEventHandler legendClickHandler;

		public GradientAnomalyOverlay()
		{
			drawChartOverlaysHandler = new DrawChartEventHandler( DrawChartOverlaysEventHandler );
			mouseDownHandler = new MouseEventHandler( MouseDownEventHandler );
			mouseUpHandler = new MouseEventHandler( MouseUpEventHandler );
			mouseMoveHandler = new MouseEventHandler( MouseMoveEventHandler );
            legendClickHandler = new LegendClickEventHandler(ChartLegendClickEventHandler);
		}

		public Chart Chart
		{
			get { return chart; }
			set
			{
				// Detaching before replacing stops the old chart from calling into this overlay;
				// assigning null only detaches.
				if( chart != null )
				{
					DetachChart();
				}
				chart = value;
				if( chart != null )
				{
					AttachChart();
				}
			}
		}

		protected virtual void AttachChart()
		{
			chart.DrawChartOverlays += drawChartOverlaysHandler;
			chart.MouseDown += mouseDownHandler;
			chart.MouseUp += mouseUpHandler;
			chart.MouseMove += mouseMoveHandler;
            chart.LegendClick += legendClickHandler;
		}

		protected virtual void DetachChart()
		{
			chart.DrawChartOverlays -= drawChartOverlaysHandler;
			chart.MouseDown -= mouseDownHandler;
			chart.MouseUp -= mouseUpHandler;
			chart.MouseMove -= mouseMoveHandler;
            chart.LegendClick -= legendClickHandler;
		}

		private void DrawChartOverlaysEventHandler( object sender, DrawChartEventArgs e )
		{
			// broken IDesiner stuff makes overlays from all charts as
			// extender, chart holds only base implementation
			if( sender != chart )
			{
				return;
			}
			DoDrawOverlay( chart, e );
		}

		/// <summary>
		/// Holds the plot bounds from the last paint; mouse hit tests and pixel-to-time conversion
		/// both rely on it, so they assume a paint has already happened.
		/// </summary>
		private Rectangle chartRegion;
		protected virtual void DoDrawOverlay( Chart chart, DrawChartEventArgs e )
		{
			chartRegion = e.Bounds;

			GradientAnomaly[] anomalies = DoFindAnomalies( chart, e );
			DoDrawAnomalies( chart, e, anomalies );
			DoDrawSelection(chart, e);
		}

		protected virtual void DoDrawSelection(Chart chart, DrawChartEventArgs e)
		{
			// Nothing is drawn until a drag has produced two distinct times; MinValue marks an
			// unset end.
			if(selectionStart != DateTime.MinValue && selectionEnd != DateTime.MinValue && selectionStart != selectionEnd)
			{
				DateTime start = selectionStart;
				DateTime end = selectionEnd;
				// Dragging leftwards leaves start after end, so the two are swapped to keep the
				// rectangle width positive.
				if(start > end)
				{
					DateTime confused = start;
					start = end;
					end = confused;
				}

				//	Canvas dimensions
				Point originPoint = e.Bounds.Location;
				// Only the X coordinates are used: origin is the bottom-left corner and endPoint
				// the top-right, so scale is the plot width in pixels.
				originPoint.Offset( 0, e.Bounds.Height );
				Point endPoint = e.Bounds.Location;
				endPoint.Offset( e.Bounds.Width, 0 );

				//	Range
                DateTime min = chart.XAxis.Scale.Minimum;
                DateTime max = chart.XAxis.Scale.Maximum;
				TimeSpan range = max - min;

				//	Plot values
				int minimum = 0;
                int maximum = CustomGraphics.GetTimeScaleUnitsInt32(chart, range);
				int scale = endPoint.X - originPoint.X;

				//	Calculate start coordinates
				range = start - min;
                double xStart = CustomGraphics.GetTimeScaleUnitsDouble(chart, range);
				// Linear map from axis units to pixels: on an axis of 100 units drawn over 400
				// pixels starting at X=50, a point 25 units in gives 0.25*400, so hStart is 150.
				double scaledStart = (xStart - minimum) / (maximum - minimum);
				int hStart = originPoint.X + (int)Math.Floor( scaledStart * scale );

				//	Calculate end coordinates
				range = end - min;
                double xEnd = CustomGraphics.GetTimeScaleUnitsDouble(chart, range);
				double scaledEnd = (xEnd - minimum) / (maximum - minimum);
				int hEnd = originPoint.X + (int)Math.Floor(scaledEnd * scale);

				//	Draw rectangle covering selector region
				using( Brush brush = new SolidBrush(Color.FromArgb(128, Color.DarkBlue)) )
				{
					// The +1 makes the rectangle include both boundary pixels.
					e.Graphics.FillRectangle( brush, hStart, e.Bounds.Y, hEnd - hStart + 1, e.Bounds.Height );
				}
			}
		}

		/// <summary>
		/// An immutable time span, from StartTime to EndTime, flagged on one series.
		/// </summary>
		public class GradientAnomaly
		{
			private DateTime startTime;
			private DateTime endTime;
			private ChartSeriesSettings series;

			public GradientAnomaly( DateTime startTime, DateTime endTime, ChartSeriesSettings series )
			{
				this.startTime = startTime;
				this.endTime = endTime;
				this.series = series;
			}

			public DateTime StartTime
			{
				get { return startTime; }
			}

			public DateTime EndTime
			{
				get { return endTime; }
			}

			public ChartSeriesSettings Series
			{
				get { return series; }
			}
		}
		
		/// <summary>
		/// For each active series with at least three points, builds smoothed averages and
		/// central-difference slopes. A two-state scan then opens an anomaly on a steep rise away
		/// from the average and closes it on a steep fall away from it, or at the last interior
		/// point. Finally, overlapping results are merged.
		/// </summary>
		protected virtual GradientAnomaly[] DoFindAnomalies( Chart chart, DrawChartEventArgs e )
		{
			ArrayList anomalies = new ArrayList();

			foreach( ChartSeriesSettings series in chart.Data )
			{
				if( !activeItems.Contains( series ) )
					continue;

				if( series.Values.Count < 3 )
					continue;

				decimal[] averages = new decimal[series.Values.Count];
				// Each average covers indices i-4 to i+3 (eight points, upper bound exclusive);
				// the first and last four entries stay zero, so the average test there compares
				// against 0.
				for( int i = 4; i < averages.Length-4; i++ )
				{
					int firstIndex = Math.Max(0, i-4);
					int secondIndex = Math.Min(i+4, averages.Length);
					for(int j = firstIndex; j < secondIndex; j++)
					{
						averages[i] += series.Values[j].Value;
					}
					averages[i] /= secondIndex - firstIndex;
				}

				Decimal[] gradients = new Decimal[series.Values.Count];
				gradients[0] = 0M;
				gradients[gradients.Length-1] = 0M;
				// Central difference in value per second over the two neighbours: values 10 and 30
				// taken two seconds apart give a slope of 10. Both end entries stay 0.
				for( int i = 1; i < gradients.Length-1; i++ )
				{
					DateTime time1 = series.Values[i-1].Date;
					decimal value1 = series.Values[i-1].Value;
					DateTime time2 = series.Values[i+1].Date;
					decimal value2 = series.Values[i+1].Value;

					decimal xdiff = Convert.ToDecimal( (time2 - time1).TotalSeconds );
					decimal ydiff = value2 - value1;

					decimal gradient = ydiff / xdiff;

					gradients[i] = gradient;
				}

                DateTime anomalyStart = DateTime.MinValue;

				// Despite its name, this holds the absolute slope of the previous point, reset at
				// the end of each pass; it starts from gradients[0], which is 0.
				Decimal maxGradient = Math.Abs(gradients[0]);
				int state = 0;
				for( int i = 1; i < gradients.Length-1; i++ )
				{
					// level of local gradient
					decimal gradient = gradients[i];
					int gstate = 0;
					// With a previous absolute slope of 5, a slope of 7 gives gstate 1, a slope of
					// -1 gives -1, and a slope of 3 gives 0.
					if( gradient < 0 && gradient < maxGradient * 0.8M )
					{
						gstate = -1;
					}
					else if( gradient > 0 && gradient > maxGradient * 1.2M )
					{
						gstate = 1;
					}

					// value relation to average
					decimal currentValue = series.Values[i].Value;					
					bool averageReached = false;
					// A point counts as away from its smoothed value when it is more than 20%
					// above or below it; an average of 50 makes values over 60 or under 40 count.
					if( currentValue > averages[i] * 1.2M )
					{
						averageReached = true;
					}
					else if( currentValue < averages[i] * 0.8M )
					{
						averageReached = true;
					}

					// done with statistics
					maxGradient = Math.Abs(gradient);

					switch( state )
					{
						case 0:		// baseline
							if( i == 1 ) // never start with the first one (boundary conditions)
								continue;
							if( gstate != 1 ) // must have upper slope
								continue;
							if( !averageReached ) // must reach average
								continue;
							// The anomaly begins at the previous point, the foot of the rise.
							anomalyStart = series.Values[i-1].Date;
							state = 1;
							break;
						case 1:		// in anomaly
							// Closing at the last interior point means no anomaly is left open;
							// the span ends at the following point.
							if( i == gradients.Length - 2
								|| ( gstate == -1 && averageReached != false ) )
							{
								anomalies.Add( new GradientAnomaly( anomalyStart, series.Values[i+1].Date, series ) );
								state = 0;
							}
							break;
					}
				}
			}

			// merge anomalies that are adjacent
			GradientAnomaly last = null;
			// Only consecutive list entries are merged, and only for the same series with
			// overlapping or touching spans. After the previous entry is replaced, i steps back so
			// the merged span is compared with the next entry.
			for( int i = 0; i < anomalies.Count; i++ )
			{
				GradientAnomaly anomaly = (GradientAnomaly)anomalies[i];
				if( last != null
					&& last.Series == anomaly.Series
					&& last.EndTime >= anomaly.StartTime )
				{
					// Spans from 10s to 50s and from 40s to 80s of one series become a single span
					// from 10s to 80s.
					GradientAnomaly merged = new GradientAnomaly( last.StartTime,
						( anomaly.EndTime > last.EndTime ? anomaly.EndTime : last.EndTime ),
						anomaly.Series );
					anomalies.RemoveAt(i);
					anomalies[i - 1] = merged;
					last = merged;
					i--;
				}
				else
				{
					last = anomaly;
				}
			}

			return (GradientAnomaly[])anomalies.ToArray( typeof(GradientAnomaly) );
		}

		/// <summary>
		/// Uses the same axis-unit to pixel mapping as DoDrawSelection. Each anomaly gets a
		/// translucent fill (alpha 64) in its series' mark colour and dashed boundary lines (alpha
		/// 128) at both ends.
		/// </summary>
		protected virtual void DoDrawAnomalies( Chart chart, DrawChartEventArgs e, GradientAnomaly[] anomalies )
		{
			//	Canvas dimensions
			Point originPoint = e.Bounds.Location;
			originPoint.Offset( 0, e.Bounds.Height );
			Point endPoint = e.Bounds.Location;
			endPoint.Offset( e.Bounds.Width, 0 );

			//	Range
            DateTime min = chart.XAxis.Scale.Minimum;
            DateTime max = chart.XAxis.Scale.Maximum;
			TimeSpan range = max - min;

			//	Plot values
			int minimum = 0;
            int maximum = CustomGraphics.GetTimeScaleUnitsInt32(chart, range);
			int scale = endPoint.X - originPoint.X;

			foreach( GradientAnomaly response in anomalies )
			{
				range = response.StartTime - min;
                double xStart = CustomGraphics.GetTimeScaleUnitsDouble(chart, range);
				double scaledStart = (xStart - minimum) / (maximum - minimum);
				int hStart = originPoint.X + (int)Math.Floor( scaledStart * scale );

                range = response.EndTime - min;
                double xEnd = CustomGraphics.GetTimeScaleUnitsDouble(chart, range);
				double scaledEnd = (xEnd - minimum) / (maximum - minimum);
				int hEnd = originPoint.X + (int)Math.Floor( scaledEnd * scale );

				// Draw rectangle covering region.
				using( Brush brush = new SolidBrush( Color.FromArgb( 64, response.Series.Mark.FillColor ) ) )
				{
					e.Graphics.FillRectangle( brush, hStart, e.Bounds.Y, hEnd - hStart + 1, e.Bounds.Height );
				}

				using( Pen pen = new Pen( Color.FromArgb( 128, response.Series.Mark.FillColor ) ) )
				{
					pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
					// Draw line from top to bottom in rectangle 
					e.Graphics.DrawLine( pen, hStart, e.Bounds.Y, hStart, e.Bounds.Y + e.Bounds.Height - 1);
					e.Graphics.DrawLine( pen, hEnd, e.Bounds.Y, hEnd, e.Bounds.Y + e.Bounds.Height - 1);
				}
			}
		}

		private void MouseDownEventHandler(object sender, MouseEventArgs e)
		{
			// Clicks outside the plot area recorded at the last paint are ignored. A right click
			// shows the context menu, and a left click starts a zero-width selection.
			if(chartRegion.Contains(e.X, e.Y))
			{
				if(0 != (e.Button & MouseButtons.Right) && this.contextMenu != null)
				{
					this.contextMenu.Show(this.chart, new Point(e.X, e.Y));
				}

				if((e.Button & MouseButtons.Left) != 0)
				{
					// Start and end are set equal, so SelectionStart and SelectionEnd report
					// MinValue until the mouse moves.
					selectionStart = selectionEnd = this.GetMouseXLocation(e.X);
					selecting = true;
				}
			}
		}

		private bool selecting;
		private void MouseUpEventHandler( object sender, MouseEventArgs e )
		{
			if(selecting && (e.Button & MouseButtons.Left) != 0)
			{
				DateTime date = GetMouseXLocation(e.X);
				// The end point is replaced only when the mapping returned a time other than
				// MinValue.
				if(date != DateTime.MinValue)
				{
					selectionEnd = date;
					this.chart.Invalidate();
				}
				selecting = false;
			}
		}

		private void MouseMoveEventHandler( object sender, MouseEventArgs e )
		{
			if(!selecting)
				return;

			DateTime date = GetMouseXLocation(e.X);
			// Repaints only when the mapped time changes, not on every mouse move that stays
			// within the same time.
			if(date != DateTime.MinValue && date != selectionEnd)
			{
				selectionEnd = date;
				this.chart.Invalidate();
			}
		}

		private void ChartLegendClickEventHandler( object sender, LegendClickEventArgs e )
		{
		}

        /// <summary>
        /// A selection whose ends coincide counts as none, and both properties then return
        /// MinValue; after a leftward drag, SelectionStart is later than SelectionEnd.
        /// </summary>
        public DateTime SelectionStart
        {
            get
			{
				if(selectionStart == selectionEnd)
					return DateTime.MinValue;
				return this.selectionStart;
			}
        }

        public DateTime SelectionEnd
        {
            get
			{
				if(selectionStart == selectionEnd)
					return DateTime.MinValue;
				return this.selectionEnd;
			}
        }

		private DateTime selectionStart = DateTime.MinValue;
		private DateTime selectionEnd = DateTime.MinValue;

		/// <summary>
		/// Inverse of the drawing map, with x outside the plot clamped to the axis ends. For
		/// example, x 100 pixels into a 400-pixel plot spanning 200 units yields 50 units added to
		/// the axis minimum.
		/// </summary>
		private DateTime GetMouseXLocation(int x)
		{
			//	Range
            DateTime min = chart.XAxis.Scale.Minimum;
            DateTime max = chart.XAxis.Scale.Maximum;
			if(x < chartRegion.X)
				return min;
			if(x >= chartRegion.X + chartRegion.Width)
				return max;

			TimeSpan range = max - min;

			//	Plot values
			int minimum = 0;
            int maximum = CustomGraphics.GetTimeScaleUnitsInt32(chart, range);
			int scale = chartRegion.Width;

			double scaled = (double)(x - chartRegion.X) / (double)scale;
			double scaled2 = (double)(scaled * (maximum - minimum) + minimum);

            return CustomGraphics.AddTimeScaleUnits(chart, min, scaled2);
		}

		/// <summary>
		/// Shown on a right click inside the plot; while it is null, right clicks show nothing.
		/// </summary>
		ContextMenu contextMenu;
		public ContextMenu ContextMenu
		{
			get { return contextMenu; }
			set { contextMenu = value; }
		}
	}
}
