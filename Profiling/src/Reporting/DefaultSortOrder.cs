namespace Brareza.Profiling.Reporting
{
	/// <summary>Defines the supported sort orders.</summary>
	public enum DefaultSortOrder
	{
		/// <summary>No sorting.</summary>
		None,
		
		/// <summary>Ascending order sorting.</summary>
		Asc,
		
		/// <summary>Descending order sorting.</summary>
		Desc
	}
}
