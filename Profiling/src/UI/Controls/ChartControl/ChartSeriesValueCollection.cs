using System;
using System.Collections;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// A collection to store <b>ChartSeriesValue objects</b>.
	/// </summary>
	/// <seealso cref="ChartData"/>
	public class ChartSeriesValueCollection : CollectionBase 
	{
		/// <summary>
		/// Initializes a new instance of the <b>ChartSeriesValueCollection</b> class. 
		/// </summary>
		internal ChartSeriesValueCollection()
		{
		}

		#region properties

		/// <summary>
		/// Gets value indicating is collection empty.
		/// </summary>
		public bool IsEmpty
		{
			get { return this.InnerList.Count == 0; }
		}
	
		/// <summary>
		/// Gets the element at the specified index. <b>[C#]</b> In C#, this property is the indexer for the <b>ChartSeriesValueCollection</b> class.
		/// </summary>
		/// <value>The <b>ChartSeriesValue</b> object that is located at the specified index</value> 
		public ChartSeriesValue this[int index] 
		{ 
			get { return (ChartSeriesValue)this.InnerList[index]; } 
		}
		#endregion // eof properties

		#region Methods

		/// <summary>
		/// Add the specified <b>ChartSeriesValue</b> to the collection.
		/// </summary>
		/// <param name="seriesValue"><b>ChartSeriesValue</b> to add.</param>
		public void Add(ChartSeriesValue seriesValue)
		{
			this.InnerList.Add(seriesValue);
		}

		/// <summary>
		/// Add arrays of <b>ChartSeriesValue</b> to the collection.
		/// </summary>
		/// <param name="seriesValues">Array of <b>ChartSeriesValue</b> to add.</param>
		public void AddRange(ChartSeriesValue[] seriesValues)
		{
			this.InnerList.AddRange(seriesValues);
		}
		
		/// <summary>
		/// Remove the specified series value from the collection.
		/// </summary>
		/// <param name="seriesValue">Series value to remove.</param>
		public void Remove(ChartSeriesValue seriesValue)
		{
			this.InnerList.Remove(seriesValue);
		}

		/// <summary>
		/// Remove the series value at the specified index from the collection.
		/// </summary>
		/// <param name="index">Index of series value to remove.</param>
		public void Remove(int index)
		{
			this.InnerList.RemoveAt(index);
		}
		
		/// <summary>
		/// Copies the entire <c>ChartSeriesValueCollection</c> to a compatible one-dimensional array of <b>ChartSeriesValue</b> objects, starting at the beginning of the target array.
		/// </summary>
		/// <param name="seriesValueArray">The array to copy the objects to.</param>
		public void CopyTo(ChartSeriesValue[] seriesValueArray)
		{
			// The target array must be large enough to hold every element.
			this.InnerList.CopyTo(seriesValueArray);
		}

		/// <summary>
		/// Copies the entire <c>ChartSeriesValueCollection</c> to a compatible one-dimensional array of <b>ChartSeriesValue</b> objects, starting at the specified index of the target array.
		/// </summary>
		/// <param name="seriesValueArray">The array to copy the objects to.</param>
		/// <param name="arrayIndex">An <c>int</c> indicating the index of the array at which copying begins.</param>
		public void CopyTo(ChartSeriesValue[] seriesValueArray, int arrayIndex)
		{
			this.InnerList.CopyTo(seriesValueArray, arrayIndex);
		}

		#endregion

	}
}
