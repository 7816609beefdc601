using System;
using System.Collections.Generic;

namespace Brareza.Diagnostics.SourceGrid
{
	public enum SelectionChangeEventType
	{
		/// <summary>The user or the code selected rows; Range is the focused row.</summary>
		SelectionChanged,
		/// <summary>The selected rows were dropped because the grid lost them in a Redim.</summary>
		Cleared
	}

	public class SelectionChangeEventArgs : EventArgs
	{
		private SelectionChangeEventType eventType;
		private Range range;

		public SelectionChangeEventArgs( SelectionChangeEventType eventType, Range range )
		{
			this.eventType = eventType;
			this.range = range;
		}

		public SelectionChangeEventType EventType
		{
			get { return eventType; }
		}

		public Range Range
		{
			get { return range; }
		}
	}

	public delegate void SelectionChangeEventHandler( object sender, SelectionChangeEventArgs e );

	/// <summary>
	/// The selected rows of a grid and its focused cell.
	/// </summary>
	public class Selection
	{
		private GridVirtual grid;
		private GridSelectionMode selectionMode = GridSelectionMode.Row;
		private SortedSet<int> rows = new SortedSet<int>();
		private Position focus = Position.Empty;
		private int anchor = -1;

		public event SelectionChangeEventHandler SelectionChange;

		internal Selection( GridVirtual grid )
		{
			this.grid = grid;
		}

		public GridSelectionMode SelectionMode
		{
			get { return selectionMode; }
			set { selectionMode = value; }
		}

		/// <summary>
		/// The selected rows, top to bottom.
		/// </summary>
		public RowInfo[] SelectedRows
		{
			get
			{
				RowInfo[] result = new RowInfo[rows.Count];
				int i = 0;
				foreach( int row in rows )
					result[i++] = new RowInfo( row );
				return result;
			}
		}

		public int Count
		{
			get { return rows.Count; }
		}

		/// <summary>
		/// The focused row, or null when no row has the focus.
		/// </summary>
		public RowInfo FocusRow
		{
			get { return focus.IsEmpty ? null : new RowInfo( focus.Row ); }
		}

		public Position FocusPosition
		{
			get { return focus; }
		}

		/// <summary>
		/// Selects the position's row alone, gives it the focus and scrolls it into view.
		/// </summary>
		public void Focus( Position position )
		{
			Select( position, false, false );
		}

		internal bool Contains( int row )
		{
			return rows.Contains( row );
		}

		/// <summary>
		/// Selects a data row: alone, added or removed (toggle), or the rows from the last anchor
		/// to it (extend).
		/// </summary>
		internal void Select( Position position, bool toggle, bool extend )
		{
			if( position.Row < grid.FixedRows || position.Row >= grid.RowsCount || grid.ColumnsCount == 0 )
				return;
			int column = Math.Max( 0, Math.Min( position.Column, grid.ColumnsCount - 1 ) );
			if( extend && anchor >= grid.FixedRows && anchor < grid.RowsCount )
			{
				if( !toggle )
					rows.Clear();
				for( int r = Math.Min( anchor, position.Row ); r <= Math.Max( anchor, position.Row ); r++ )
					rows.Add( r );
			}
			else
			{
				if( toggle && rows.Contains( position.Row ) )
					rows.Remove( position.Row );
				else
				{
					if( !toggle )
						rows.Clear();
					rows.Add( position.Row );
				}
				anchor = position.Row;
			}
			focus = new Position( position.Row, column );
			grid.EnsureVisible( focus );
			grid.Invalidate();
			OnSelectionChange( new SelectionChangeEventArgs( SelectionChangeEventType.SelectionChanged,
				new Range( new Position( focus.Row, 0 ), new Position( focus.Row, grid.ColumnsCount - 1 ) ) ) );
		}

		/// <summary>
		/// Moves the focus to another column of the focused row.
		/// </summary>
		internal void FocusColumn( int column )
		{
			if( focus.IsEmpty || column < 0 || column >= grid.ColumnsCount )
				return;
			focus = new Position( focus.Row, column );
			grid.EnsureVisible( focus );
		}

		/// <summary>
		/// Drops the rows and the focus past the grid's end after a Redim.
		/// </summary>
		internal void Trim()
		{
			int count = rows.Count;
			rows.RemoveWhere( delegate( int row ) { return row >= grid.RowsCount; } );
			if( focus.Row >= grid.RowsCount || focus.Column >= grid.ColumnsCount )
				focus = Position.Empty;
			if( anchor >= grid.RowsCount )
				anchor = -1;
			if( count > 0 && rows.Count == 0 )
				OnSelectionChange( new SelectionChangeEventArgs( SelectionChangeEventType.Cleared, new Range( Position.Empty, Position.Empty ) ) );
		}

		protected virtual void OnSelectionChange( SelectionChangeEventArgs e )
		{
			if( SelectionChange != null )
				SelectionChange( grid, e );
		}
	}
}
