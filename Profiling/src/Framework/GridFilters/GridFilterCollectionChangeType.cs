namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>Indicates the reason for a change in a GridFilterCollection.</summary>
	public enum GridFilterCollectionChangeType
	{
		/// <summary>
		/// Enabling and disabling are reported apart from other state changes.
		/// </summary>
		ItemAdded,
		ItemRemoved,
		ItemEnabled,
		ItemDisabled,
		ItemStateChanged
	}
}
