/*
 * Holds one dated value of a series; the date and value are set once by the constructor and are
 * read-only afterwards.
 */
using System;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// One dated value of a series.
	/// </summary>
	public class ChartSeriesValue
	{
		private DateTime date;
		private decimal value;

		public ChartSeriesValue( DateTime date, decimal value )
		{
			this.date = date;
			this.value = value;
		}

		public DateTime Date
		{
			get { return date; }
		}

		public decimal Value
		{
			get { return value; }
		}
	}
}
