using System;

namespace Brareza.Diagnostics.SourceGrid
{
	/// <summary>
	/// What a click selects: whole rows.
	/// </summary>
	public enum GridSelectionMode
	{
		Row
	}

	/// <summary>
	/// The keys the grid handles itself. The grid has no cell editors, so Enter and Escape are
	/// left to the form.
	/// </summary>
	[Flags]
	public enum GridSpecialKeys
	{
		/// <summary>Copies the selected rows as tab separated text.</summary>
		Ctrl_C = 1,
		/// <summary>Up and Down move the focus row, Left and Right scroll, Home and End jump.</summary>
		Arrows = 2,
		/// <summary>Tab moves the focus one column right.</summary>
		Tab = 4,
		/// <summary>Shift+Tab moves the focus one column left.</summary>
		ShiftTab = 8,
		/// <summary>Page Down and Page Up move the focus row by a page.</summary>
		PageDownUp = 16,
		Enter = 32,
		Escape = 64,
		Default = Ctrl_C | Arrows | Tab | ShiftTab | PageDownUp | Enter | Escape
	}

	/// <summary>
	/// Menu items the grid base puts in the context menu; it puts none.
	/// </summary>
	[Flags]
	public enum ContextMenuStyle
	{
		None = 0
	}

	public enum GridSortMode
	{
		None,
		Ascending,
		Descending
	}

	/// <summary>
	/// The sort a column header shows, and whether a click on it sorts.
	/// </summary>
	public struct SortStatus
	{
		private GridSortMode mode;
		private bool enableSort;

		public SortStatus( GridSortMode mode, bool enableSort )
		{
			this.mode = mode;
			this.enableSort = enableSort;
		}

		public GridSortMode Mode
		{
			get { return mode; }
		}

		public bool EnableSort
		{
			get { return enableSort; }
		}
	}

	/// <summary>
	/// A row of the grid. Rows all have the grid's row height.
	/// </summary>
	public class RowInfo
	{
		private int index;

		public RowInfo( int index )
		{
			this.index = index;
		}

		public int Index
		{
			get { return index; }
		}
	}

	/// <summary>
	/// A column of the grid and its width in pixels.
	/// </summary>
	public class ColumnInfo
	{
		private GridVirtual grid;
		private int width;

		internal ColumnInfo( GridVirtual grid, int width )
		{
			this.grid = grid;
			this.width = width;
		}

		public int Width
		{
			get { return width; }
			set
			{
				width = Math.Max( 0, value );
				grid.OnLayoutChanged();
			}
		}

		internal void SetWidth( int value )
		{
			width = value;
		}
	}
}
