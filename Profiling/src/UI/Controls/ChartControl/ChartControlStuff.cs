/*
 * Event-argument types for a chart control. The measure arguments carry a Graphics and bounds a
 * handler may change, the draw arguments wrap one measure object and add a Cancel flag, and the
 * legend arguments carry a settable series settings object.
 */
using System;
using System.Drawing;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
    public class MeasureChartEventArgs : EventArgs
    {
        private Graphics graphics;
        private Rectangle bounds;
        public MeasureChartEventArgs(Graphics graphics, Rectangle bounds)
        {
            this.graphics = graphics;
            this.bounds = bounds;
        }
        public Graphics Graphics { get { return graphics; } }
        public Rectangle Bounds
        {
            get { return bounds; }
            set { bounds = value; }
        }
    }
    public class DrawChartEventArgs : EventArgs
    {
        private bool cancel;
        private Graphics graphics;
        private MeasureChartEventArgs measure;
        public DrawChartEventArgs(Graphics graphics, MeasureChartEventArgs measure)
        {
            this.graphics = graphics;
            this.measure = measure;
        }
        /// <summary>
        /// False until a handler sets it; this class only stores the flag.
        /// </summary>
        public bool Cancel
        {
            get { return cancel; }
            set { cancel = value; }
        }
        public Graphics Graphics { get { return graphics; } }
        /// <summary>
        /// Read from the wrapped measure arguments on each access, so a handler changing their
        /// Bounds changes what this returns.
        /// </summary>
        public Rectangle Bounds { get { return measure.Bounds; } }
        public MeasureChartEventArgs MeasureEventArgs { get { return measure; } }
    }
    public class LegendClickEventArgs : EventArgs
    {
        private ChartSeriesSettings series;
        public LegendClickEventArgs(ChartSeriesSettings series)
        {
            this.series = series;
        }
        public ChartSeriesSettings Series
        {
            get { return series; }
            set { series = value; }
        }
    }
}
