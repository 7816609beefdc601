using System;

namespace Brareza.Diagnostics.SourceGrid.Cells.Virtual
{
	/// <summary>
	/// A header cell. The grid draws it as a header with its sort arrow, and a click on it asks
	/// it to sort the other way when its status enables sorting.
	/// </summary>
	public abstract class ColumnHeader : CellVirtual
	{
		public abstract SortStatus GetSortStatus( Position p_Position );

		public abstract void SetSortMode( Position p_Position, GridSortMode p_Mode );
	}
}
