using System.Collections;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// The series of a chart, drawn in the order they were added. Adding a series makes the chart
	/// its owner; any change repaints the chart.
	/// </summary>
	public class ChartData : CollectionBase
	{
		private Control owner;

		internal ChartData( Control owner )
		{
			this.owner = owner;
		}

		public ChartSeriesSettings this[int index]
		{
			get { return (ChartSeriesSettings)this.InnerList[index]; }
		}

		public void Add( ChartSeriesSettings series )
		{
			this.List.Add( series );
		}

		protected override void OnInsertComplete( int index, object value )
		{
			( (ChartSeriesSettings)value ).SetOwner( owner );
			owner.Invalidate();
		}

		protected override void OnRemoveComplete( int index, object value )
		{
			( (ChartSeriesSettings)value ).SetOwner( null );
			owner.Invalidate();
		}

		protected override void OnClear()
		{
			foreach( ChartSeriesSettings series in this.InnerList )
				series.SetOwner( null );
		}

		protected override void OnClearComplete()
		{
			owner.Invalidate();
		}
	}
}
