namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>The delgate for a GridFilterCollection change event.</summary>
	public delegate void GridFilterCollectionChangedEventHandler(GridFilterCollection sender, GridFilterCollectionChangedEventArgs e);
}
