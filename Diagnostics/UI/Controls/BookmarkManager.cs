using System;
using System.Collections.Generic;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// The bookmarked rows of a WindowGrid.
	/// </summary>
	public class BookmarkManager
	{
		private SortedSet<int> rows = new SortedSet<int>();

		public event EventHandler Changed;

		public bool Contains( int row )
		{
			return rows.Contains( row );
		}

		/// <summary>
		/// Sets a bookmark on the row, or takes it away.
		/// </summary>
		public void Toggle( int row )
		{
			if( !rows.Remove( row ) )
				rows.Add( row );
			OnChanged();
		}

		/// <summary>
		/// The first bookmark after the row, going round to the first one; -1 with none.
		/// </summary>
		public int Next( int row )
		{
			foreach( int r in rows )
			{
				if( r > row )
					return r;
			}
			return rows.Count > 0 ? rows.Min : -1;
		}

		/// <summary>
		/// The last bookmark before the row, going round to the last one; -1 with none.
		/// </summary>
		public int Previous( int row )
		{
			foreach( int r in rows.Reverse() )
			{
				if( r < row )
					return r;
			}
			return rows.Count > 0 ? rows.Max : -1;
		}

		public void Clear()
		{
			rows.Clear();
			OnChanged();
		}

		/// <summary>
		/// Drops the bookmarks on the row and below it, as when the grid shrinks.
		/// </summary>
		public void RemoveFrom( int row )
		{
			if( rows.RemoveWhere( delegate( int r ) { return r >= row; } ) > 0 )
				OnChanged();
		}

		protected virtual void OnChanged()
		{
			if( Changed != null )
				Changed( this, EventArgs.Empty );
		}
	}
}
