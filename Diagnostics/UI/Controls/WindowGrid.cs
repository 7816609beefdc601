using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Brareza.Diagnostics.SourceGrid;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// A virtual grid over a window of a large data source. It keeps the values and the row
	/// colours of the rows it has shown until InvalidateDataAndHighlighting or InvalidateHighlighting
	/// drops them, paints every other row in AlternatingBackgroundColor, asks GetRowHighlight for
	/// each row's colours, marks the rows of its BookmarkManager, and lets CreateContextMenu fill
	/// its context menu. While the grid scrolls, rows not yet fetched show LoadingText until it has
	/// stood still for ResyncDelay milliseconds; a ResyncDelay of zero or less fetches at once.
	/// </summary>
	public class WindowGrid : GridVirtual
	{
		private const int WM_CONTEXTMENU = 0x007B;
		private const int CachedRows = 2000;

		private Color alternatingBackgroundColor = Color.Empty;
		private Color highlightForeColor = Color.Empty;
		private Color highlightBackColor = Color.Empty;
		private Color bookmarkForeColor = Color.Empty;
		private Color bookmarkBackColor = Color.Empty;
		private BookmarkManager bookmarkManager;
		private ToolTip toolTip = new ToolTip();
		private Position toolTipPosition = Position.Empty;
		private string loadingText = string.Empty;
		private int resyncDelay;
		private Timer resyncTimer = new Timer();
		private DateTime lastScroll = DateTime.MinValue;
		private Dictionary<int, object[]> values = new Dictionary<int, object[]>();
		private Dictionary<int, GetRowHighlightEventArgs> highlights = new Dictionary<int, GetRowHighlightEventArgs>();

		public event GetRowHighlightEventHandler GetRowHighlight;
		public event CreateContextMenuEventHandler CreateContextMenu;

		public WindowGrid()
		{
			BookmarkManager = new BookmarkManager();
			resyncTimer.Tick += new EventHandler( ResyncTimerTick );
		}

		#region Properties
		/// <summary>
		/// The back colour of every second data row; Color.Empty for none.
		/// </summary>
		public Color AlternatingBackgroundColor
		{
			get { return alternatingBackgroundColor; }
			set { alternatingBackgroundColor = value; Invalidate(); }
		}

		/// <summary>
		/// The fore colour GetRowHighlight handlers are handed to start from.
		/// </summary>
		public Color HighlightForeColor
		{
			get { return highlightForeColor; }
			set { highlightForeColor = value; }
		}

		/// <summary>
		/// The back colour GetRowHighlight handlers are handed to start from.
		/// </summary>
		public Color HighlightBackColor
		{
			get { return highlightBackColor; }
			set { highlightBackColor = value; }
		}

		public Color BookmarkForeColor
		{
			get { return bookmarkForeColor; }
			set { bookmarkForeColor = value; Invalidate(); }
		}

		public Color BookmarkBackColor
		{
			get { return bookmarkBackColor; }
			set { bookmarkBackColor = value; Invalidate(); }
		}

		public BookmarkManager BookmarkManager
		{
			get { return bookmarkManager; }
			set
			{
				if( bookmarkManager != null )
					bookmarkManager.Changed -= new EventHandler( BookmarksChanged );
				bookmarkManager = value;
				if( bookmarkManager != null )
					bookmarkManager.Changed += new EventHandler( BookmarksChanged );
				Invalidate();
			}
		}

		/// <summary>
		/// Paints through a back buffer.
		/// </summary>
		public bool FlickerPrevention
		{
			get { return DoubleBuffered; }
			set { DoubleBuffered = value; }
		}

		/// <summary>
		/// Shows the whole text of the cell under the mouse as a tool tip.
		/// </summary>
		public bool GridToolTipActive
		{
			get { return toolTip.Active; }
			set { toolTip.Active = value; }
		}

		public string LoadingText
		{
			get { return loadingText; }
			set { loadingText = value; }
		}

		public int ResyncDelay
		{
			get { return resyncDelay; }
			set
			{
				resyncDelay = value;
				resyncTimer.Interval = Math.Max( 1, value );
			}
		}
		#endregion

		/// <summary>
		/// Drops the values and the row colours kept, and repaints.
		/// </summary>
		public void InvalidateDataAndHighlighting()
		{
			values.Clear();
			highlights.Clear();
			Invalidate();
		}

		/// <summary>
		/// Drops the row colours kept, so GetRowHighlight is asked again, and repaints.
		/// </summary>
		public void InvalidateHighlighting()
		{
			highlights.Clear();
			Invalidate();
		}

		protected virtual void OnGetRowHighlight( GetRowHighlightEventArgs e )
		{
			if( GetRowHighlight != null )
				GetRowHighlight( this, e );
		}

		protected virtual void OnCreateContextMenu( CreateContextMenuEventArgs e )
		{
			if( CreateContextMenu != null )
				CreateContextMenu( this, e );
		}

		#region Values and colours
		/// <summary>
		/// The values of a data row, fetched and kept; null while the grid waits for the scrolling
		/// to settle.
		/// </summary>
		private object[] GetRowValues( int row )
		{
			object[] rowValues;
			if( values.TryGetValue( row, out rowValues ) && rowValues.Length == ColumnsCount )
				return rowValues;
			if( resyncDelay > 0 && ( DateTime.Now - lastScroll ).TotalMilliseconds < resyncDelay )
			{
				resyncTimer.Start();
				return null;
			}
			rowValues = new object[ColumnsCount];
			for( int c = 0; c < rowValues.Length; c++ )
				rowValues[c] = base.GetCellValue( new Position( row, c ) );
			if( values.Count >= CachedRows )
				values.Clear();
			values[row] = rowValues;
			return rowValues;
		}

		protected override object GetCellValue( Position position )
		{
			if( position.Row < FixedRows )
				return base.GetCellValue( position );
			object[] rowValues = GetRowValues( position.Row );
			if( rowValues == null )
				return loadingText;
			return position.Column < rowValues.Length ? rowValues[position.Column] : null;
		}

		private GetRowHighlightEventArgs GetHighlight( int row )
		{
			GetRowHighlightEventArgs e;
			if( !highlights.TryGetValue( row, out e ) )
			{
				e = new GetRowHighlightEventArgs( row, highlightForeColor, highlightBackColor );
				OnGetRowHighlight( e );
				if( highlights.Count >= CachedRows )
					highlights.Clear();
				highlights[row] = e;
			}
			return e;
		}

		protected override Color PaintRowBackground( Graphics g, int row, Rectangle bounds )
		{
			Color foreColor = ForeColor;
			Color backColor = BackColor;
			if( alternatingBackgroundColor != Color.Empty && ( row - FixedRows ) % 2 == 1 )
				backColor = alternatingBackgroundColor;
			Fill( g, backColor, bounds );
			if( GetRowValues( row ) != null )
			{
				GetRowHighlightEventArgs highlight = GetHighlight( row );
				if( highlight.IsHighlighted )
				{
					// A translucent highlight, like a bookmark's, tints the row's own back colour.
					Fill( g, highlight.HighlightBackColor, bounds );
					if( highlight.HighlightForeColor != Color.Empty )
						foreColor = highlight.HighlightForeColor;
				}
			}
			if( bookmarkManager != null && bookmarkManager.Contains( row ) )
			{
				Fill( g, bookmarkBackColor, bounds );
				if( bookmarkForeColor != Color.Empty )
					foreColor = bookmarkForeColor;
			}
			return foreColor;
		}

		private static void Fill( Graphics g, Color color, Rectangle bounds )
		{
			if( color == Color.Empty )
				return;
			using( Brush brush = new SolidBrush( color ) )
				g.FillRectangle( brush, bounds );
		}

		protected override void OnRedim()
		{
			RemoveFrom( values, RowsCount );
			RemoveFrom( highlights, RowsCount );
			if( bookmarkManager != null )
				bookmarkManager.RemoveFrom( RowsCount );
		}

		private static void RemoveFrom<T>( Dictionary<int, T> rows, int first )
		{
			List<int> gone = new List<int>();
			foreach( int row in rows.Keys )
			{
				if( row >= first )
					gone.Add( row );
			}
			foreach( int row in gone )
				rows.Remove( row );
		}

		protected override void OnCellsChanged()
		{
			InvalidateDataAndHighlighting();
		}

		protected override void OnScrolled()
		{
			lastScroll = DateTime.Now;
		}

		private void ResyncTimerTick( object sender, EventArgs e )
		{
			resyncTimer.Stop();
			Invalidate();
		}
		#endregion

		#region Bookmarks, tool tip and context menu
		private void BookmarksChanged( object sender, EventArgs e )
		{
			Invalidate();
		}

		private void GoToBookmark( int row )
		{
			if( row >= FixedRows && row < RowsCount )
				Selection.Focus( new Position( row, Math.Max( 0, Selection.FocusPosition.Column ) ) );
		}

		private void ToggleBookmarkClick( object sender, EventArgs e )
		{
			if( bookmarkManager != null && !Selection.FocusPosition.IsEmpty )
				bookmarkManager.Toggle( Selection.FocusPosition.Row );
		}

		private void NextBookmarkClick( object sender, EventArgs e )
		{
			if( bookmarkManager != null )
				GoToBookmark( bookmarkManager.Next( Selection.FocusPosition.Row ) );
		}

		private void PreviousBookmarkClick( object sender, EventArgs e )
		{
			if( bookmarkManager != null )
				GoToBookmark( bookmarkManager.Previous( Selection.FocusPosition.IsEmpty ? RowsCount : Selection.FocusPosition.Row ) );
		}

		private void ClearBookmarksClick( object sender, EventArgs e )
		{
			if( bookmarkManager != null )
				bookmarkManager.Clear();
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			if( e.KeyCode == Keys.F2 )
			{
				if( e.Control )
					ToggleBookmarkClick( this, e );
				else if( e.Shift )
					PreviousBookmarkClick( this, e );
				else
					NextBookmarkClick( this, e );
				e.Handled = true;
				return;
			}
			base.OnKeyDown( e );
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			base.OnMouseMove( e );
			if( !toolTip.Active )
				return;
			Position position = PositionAtPoint( e.Location, true );
			if( position != toolTipPosition )
			{
				toolTipPosition = position;
				object value = position.IsEmpty ? null : GetCellValue( position );
				toolTip.SetToolTip( this, value == null ? null : value.ToString() );
			}
		}

		/// <summary>
		/// Builds the context menu afresh, with the grid's bookmark items and what the
		/// CreateContextMenu handlers add, before the control shows it.
		/// </summary>
		protected override void WndProc( ref Message m )
		{
			if( m.Msg == WM_CONTEXTMENU )
			{
				ContextMenu menu = new ContextMenu();
				if( bookmarkManager != null )
				{
					MenuItem toggle = new MenuItem( "Toggle &Bookmark\tCtrl+F2", new EventHandler( ToggleBookmarkClick ) );
					toggle.Enabled = !Selection.FocusPosition.IsEmpty;
					menu.MenuItems.Add( toggle );
					menu.MenuItems.Add( "&Next Bookmark\tF2", new EventHandler( NextBookmarkClick ) );
					menu.MenuItems.Add( "&Previous Bookmark\tShift+F2", new EventHandler( PreviousBookmarkClick ) );
					menu.MenuItems.Add( "&Clear Bookmarks", new EventHandler( ClearBookmarksClick ) );
				}
				OnCreateContextMenu( new CreateContextMenuEventArgs( menu ) );
				ContextMenu old = ContextMenu;
				ContextMenu = menu;
				if( old != null )
					old.Dispose();
			}
			base.WndProc( ref m );
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				resyncTimer.Dispose();
				toolTip.Dispose();
			}
			base.Dispose( disposing );
		}
		#endregion
	}
}
