/*
 * A virtual grid control. It stores only the row count, the column widths, the fixed-row and
 * fixed-column counts and a selection, and it asks for each cell through GettingCell whenever it
 * paints, copies or sorts. Property setters and Redim call OnLayoutChanged, which recomputes the
 * scroll bars and then repaints. Painting and hit testing share the geometry helpers RowHeight,
 * CellsArea, FirstScrollRow and ColumnLeft, which read the scroll-bar flags that UpdateScrollBars
 * caches, so these helpers are only correct after that method has run for the current size. Mouse
 * and key handlers turn input into selection changes, column resizing, header sorting and
 * scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Brareza.Diagnostics.SourceGrid.Cells;
using ColumnHeader = Brareza.Diagnostics.SourceGrid.Cells.Virtual.ColumnHeader;

namespace Brareza.Diagnostics.SourceGrid
{
	/// <summary>
	/// The columns of a grid, left to right.
	/// </summary>
	public class ColumnInfoCollection : IEnumerable
	{
		/// <summary>
		/// Width given to each column that SetCount adds.
		/// </summary>
		private const int DefaultWidth = 80;
		private List<ColumnInfo> list = new List<ColumnInfo>();

		internal ColumnInfoCollection()
		{
		}

		public ColumnInfo this[int index]
		{
			get { return list[index]; }
		}

		public int Count
		{
			get { return list.Count; }
		}

		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}

		internal void SetCount( GridVirtual grid, int count )
		{
			// Shrinking drops columns from the end, so the leftmost columns keep their widths, and
			// growing appends columns of DefaultWidth. Going from 3 to 5 columns keeps the first
			// three widths and adds two of 80.
			if( list.Count > count )
				list.RemoveRange( count, list.Count - count );
			while( list.Count < count )
				list.Add( new ColumnInfo( grid, DefaultWidth ) );
		}
	}

	/// <summary>
	/// A grid that holds no cells: for each position it shows it raises GettingCell and asks the
	/// cell handed back for the value. Only the visible rows are painted, so the row count can be
	/// large. All rows have one height; the first FixedRows rows are headers that don't scroll.
	/// </summary>
	public class GridVirtual : Control
	{
		/// <summary>
		/// How many pixels either side of a column's right edge, in the header band, still count as
		/// that column's border for resizing.
		/// </summary>
		private const int ResizeMargin = 3;

		private int rowsCount;
		private int fixedRows;
		private int fixedColumns;
		private ColumnInfoCollection columns = new ColumnInfoCollection();
		private Selection selection;
		private VScrollBar vScroll = new VScrollBar();
		private HScrollBar hScroll = new HScrollBar();
		/// <summary>
		/// Whether UpdateScrollBars decided each bar is needed. CellsArea, FirstScrollRow and
		/// ColumnLeft read these flags rather than the bars themselves, so the geometry only
		/// changes when UpdateScrollBars runs.
		/// </summary>
		private bool vScrollShown;
		private bool hScrollShown;
		private BorderStyle borderStyle = BorderStyle.None;
		private ContextMenuStyle contextMenuStyle = ContextMenuStyle.None;
		private GridSpecialKeys specialKeys = GridSpecialKeys.Default;
		private int autoSizeMinHeight = 10;
		private int autoSizeMinWidth = 10;
		private bool autoStretchColumnsToFitWidth;
		private bool autoStretchRowsToFitHeight;
		/// <summary>
		/// Header cell pressed with the left button, kept until mouse up so that a sort happens
		/// only when the button is released over the same cell; Empty when none.
		/// </summary>
		private Position pressedHeader = Position.Empty;
		/// <summary>
		/// Index of the column whose border is being dragged, or -1 when no resize is in progress.
		/// </summary>
		private int resizingColumn = -1;

		/// <summary>
		/// Raised for every cell the grid paints, copies or sorts by; the handler puts the cell for
		/// the given position into the arguments.
		/// </summary>
		public event PositionEventHandler GettingCell;

		public GridVirtual()
		{
			// UserPaint with AllPaintingInWmPaint makes OnPaint draw everything. ResizeRedraw
			// repaints the whole control after any size change, since OnResize only recomputes the
			// scroll bars.
			SetStyle( ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.StandardClick, true );
			BackColor = SystemColors.Window;
			selection = new Selection( this );
			// Both bars start hidden, and UpdateScrollBars shows, places and sizes them. Their
			// ValueChanged events both go to ScrollValueChanged, so any scroll, whether by the
			// user or by code, repaints.
			vScroll.Visible = false;
			hScroll.Visible = false;
			vScroll.ValueChanged += new EventHandler( ScrollValueChanged );
			hScroll.ValueChanged += new EventHandler( ScrollValueChanged );
			Controls.Add( vScroll );
			Controls.Add( hScroll );
		}

		#region Properties
		public int FixedRows
		{
			get { return fixedRows; }
			// Negative counts are clamped to zero. The relayout is needed because the fixed rows
			// change how many rows scroll, and so the vertical bar's range.
			set { fixedRows = Math.Max( 0, value ); OnLayoutChanged(); }
		}

		public int FixedColumns
		{
			get { return fixedColumns; }
			set { fixedColumns = Math.Max( 0, value ); OnLayoutChanged(); }
		}

		public int RowsCount
		{
			get { return rowsCount; }
		}

		public int ColumnsCount
		{
			get { return columns.Count; }
		}

		public ColumnInfoCollection Columns
		{
			get { return columns; }
		}

		public Selection Selection
		{
			get { return selection; }
		}

		/// <summary>
		/// All the cells of the grid.
		/// </summary>
		public Range CompleteRange
		{
			get { return new Range( new Position( 0, 0 ), new Position( rowsCount - 1, columns.Count - 1 ) ); }
		}

		/// <summary>
		/// The least row height.
		/// </summary>
		public int AutoSizeMinHeight
		{
			get { return autoSizeMinHeight; }
			set { autoSizeMinHeight = value; OnLayoutChanged(); }
		}

		/// <summary>
		/// The least width a column can be dragged to.
		/// </summary>
		public int AutoSizeMinWidth
		{
			get { return autoSizeMinWidth; }
			// No relayout here: the value is only read while a column border is being dragged.
			set { autoSizeMinWidth = value; }
		}

		/// <summary>
		/// Widens the last column so the columns fill the width.
		/// </summary>
		public bool AutoStretchColumnsToFitWidth
		{
			get { return autoStretchColumnsToFitWidth; }
			set { autoStretchColumnsToFitWidth = value; OnLayoutChanged(); }
		}

		/// <summary>
		/// Makes the rows taller so that, when they all fit, they fill the height.
		/// </summary>
		public bool AutoStretchRowsToFitHeight
		{
			get { return autoStretchRowsToFitHeight; }
			set { autoStretchRowsToFitHeight = value; OnLayoutChanged(); }
		}

		public BorderStyle BorderStyle
		{
			get { return borderStyle; }
			set { borderStyle = value; OnLayoutChanged(); }
		}

		public ContextMenuStyle ContextMenuStyle
		{
			get { return contextMenuStyle; }
			set { contextMenuStyle = value; }
		}

		public GridSpecialKeys SpecialKeys
		{
			get { return specialKeys; }
			set { specialKeys = value; }
		}
		#endregion

		/// <summary>
		/// Sets the number of rows and columns; columns already there keep their width.
		/// </summary>
		public void Redim( int rows, int cols )
		{
			// Counts below zero become zero. The OnRedim hook runs before the selection is trimmed
			// and the layout is redone, so a subclass sees the new counts first.
			rowsCount = Math.Max( 0, rows );
			columns.SetCount( this, Math.Max( 0, cols ) );
			OnRedim();
			selection.Trim();
			OnLayoutChanged();
		}

		/// <summary>
		/// The cell at a point, or Position.Empty. A relative point is in client coordinates, as
		/// shown after scrolling; otherwise it is in the coordinates of the whole unscrolled grid.
		/// </summary>
		public Position PositionAtPoint( Point point, bool relative )
		{
			int h = RowHeight;
			int row = -1;
			int column = -1;
			if( relative )
			{
				Rectangle area = CellsArea;
				if( !area.Contains( point ) )
					return Position.Empty;
				// Rows are found by height alone. With a row height of 20 and one fixed row, y =
				// 45 lies past the 20-pixel header band, so the row is FirstScrollRow + (45 - 20)
				// / 20, one below the first scrolled row.
				int y = point.Y - area.Top;
				int headerHeight = Math.Min( fixedRows, rowsCount ) * h;
				row = y < headerHeight ? y / h : FirstScrollRow + ( y - headerHeight ) / h;
				// Fixed columns lie on top of the scrolled ones, so they are looked at first.
				for( int c = 0; c < fixedColumns && c < columns.Count && column < 0; c++ )
				{
					if( point.X >= ColumnLeft( c ) && point.X < ColumnLeft( c ) + columns[c].Width )
						column = c;
				}
				for( int c = fixedColumns; c < columns.Count && column < 0; c++ )
				{
					if( point.X >= ColumnLeft( c ) && point.X < ColumnLeft( c ) + columns[c].Width )
						column = c;
				}
			}
			else
			{
				// Unscrolled coordinates ignore the fixed rows and columns and the scroll bars:
				// the row is just Y divided by the row height, and columns are walked from a left
				// edge of zero.
				row = point.Y / h;
				int left = 0;
				for( int c = 0; c < columns.Count && column < 0; c++ )
				{
					if( point.X >= left && point.X < left + columns[c].Width )
						column = c;
					left += columns[c].Width;
				}
			}
			// A point below the last row, or beside every column, gives Position.Empty.
			if( row < 0 || row >= rowsCount || column < 0 )
				return Position.Empty;
			return new Position( row, column );
		}

		#region Geometry
		/// <summary>
		/// The height of every row.
		/// </summary>
		protected int RowHeight
		{
			get
			{
				// Each row is the font height plus 4 pixels, but never under AutoSizeMinHeight.
				// With stretching on and all rows fitting, the border area's height is shared out:
				// 5 rows of 17 in 200 pixels become 40 each. The result is at least 1, so the
				// divisions that use it never divide by zero.
				int h = Math.Max( Font.Height + 4, autoSizeMinHeight );
				int height = BorderArea.Height;
				if( autoStretchRowsToFitHeight && rowsCount > 0 && rowsCount * h < height )
					h = height / rowsCount;
				return Math.Max( 1, h );
			}
		}

		private Rectangle BorderArea
		{
			get
			{
				// Fixed3D takes 2 pixels on each side, FixedSingle 1 and None nothing; the client
				// rectangle is shrunk by that amount.
				int b = borderStyle == BorderStyle.Fixed3D ? 2 : ( borderStyle == BorderStyle.FixedSingle ? 1 : 0 );
				return Rectangle.Inflate( ClientRectangle, -b, -b );
			}
		}

		/// <summary>
		/// The client area the cells are painted in: inside the border, beside the scroll bars.
		/// </summary>
		protected Rectangle CellsArea
		{
			get
			{
				Rectangle r = BorderArea;
				// The bars sit inside the border on the right and at the bottom, so the cell area
				// loses their width and height only while they are shown.
				if( vScrollShown )
					r.Width -= vScroll.Width;
				if( hScrollShown )
					r.Height -= hScroll.Height;
				return r;
			}
		}

		/// <summary>
		/// The first row below the fixed rows that is shown.
		/// </summary>
		protected int FirstScrollRow
		{
			// The vertical scroll value counts scrolled rows past the fixed ones. With one fixed
			// row and a value of 80, the first scrolled row painted is row 81.
			get { return fixedRows + ( vScrollShown ? vScroll.Value : 0 ); }
		}

		/// <summary>
		/// How many rows below the fixed rows fit whole.
		/// </summary>
		protected int VisibleRows
		{
			// The height left under the fixed rows, divided by the row height, rounded down and at
			// least 1, so a partly shown last row is not counted. Both vScroll.LargeChange and the
			// page keys use this.
			get { return Math.Max( 1, ( CellsArea.Height - Math.Min( fixedRows, rowsCount ) * RowHeight ) / RowHeight ); }
		}

		private int ColumnLeft( int column )
		{
			// Sums the widths of the earlier columns from the cell area's left edge. Scrolled
			// columns then shift left by the horizontal scroll value, while fixed columns stay
			// put, which is why they end up over the scrolled ones.
			int left = CellsArea.Left;
			for( int c = 0; c < column; c++ )
				left += columns[c].Width;
			if( column >= fixedColumns && hScrollShown )
				left -= hScroll.Value;
			return left;
		}

		private int ColumnBorderAt( Point point )
		{
			Rectangle area = CellsArea;
			// Resizing is only offered in the header band, that is, the fixed rows at the top of
			// the cell area; anywhere else gives -1.
			if( point.Y < area.Top || point.Y >= area.Top + Math.Min( fixedRows, rowsCount ) * RowHeight )
				return -1;
			for( int c = 0; c < columns.Count; c++ )
			{
				// The first column whose right edge is within ResizeMargin of the point wins, so
				// between two very close edges the lower index is picked.
				if( Math.Abs( point.X - ( ColumnLeft( c ) + columns[c].Width ) ) <= ResizeMargin )
					return c;
			}
			return -1;
		}

		internal void OnLayoutChanged()
		{
			// The scroll bars are updated first, because the paint that Invalidate schedules reads
			// the flags and values they set.
			UpdateScrollBars();
			Invalidate();
		}

		private void UpdateScrollBars()
		{
			Rectangle r = BorderArea;
			int h = RowHeight;
			int totalWidth = 0;
			foreach( ColumnInfo column in columns )
				totalWidth += column.Width;

			bool needV = false;
			bool needH = false;
			// Two passes are needed because each bar narrows the room left for the other. Columns
			// that just fit become too wide once a vertical bar appears, and the second pass
			// catches that. RowHeight uses the border area, so it is the same in both passes.
			for( int pass = 0; pass < 2; pass++ )
			{
				needH = totalWidth > r.Width - ( needV ? vScroll.Width : 0 );
				needV = rowsCount * h > r.Height - ( needH ? hScroll.Height : 0 );
			}
			// When no horizontal bar is needed, the last column takes up the free width. A
			// 400-pixel area with a 17-pixel vertical bar and 300 pixels of columns adds 83 to the
			// last column.
			if( autoStretchColumnsToFitWidth && columns.Count > 0 && !needH )
			{
				ColumnInfo last = columns[columns.Count - 1];
				last.SetWidth( last.Width + r.Width - ( needV ? vScroll.Width : 0 ) - totalWidth );
			}

			vScroll.Bounds = new Rectangle( r.Right - vScroll.Width, r.Top, vScroll.Width, Math.Max( 0, r.Height - ( needH ? hScroll.Height : 0 ) ) );
			hScroll.Bounds = new Rectangle( r.Left, r.Bottom - hScroll.Height, Math.Max( 0, r.Width - ( needV ? vScroll.Width : 0 ) ), hScroll.Height );
			// The flags are stored before the ranges are set, because VisibleRows and CellsArea,
			// used just below, depend on them.
			vScrollShown = needV;
			hScrollShown = needH;
			if( needV )
			{
				// The range covers the scrolled rows only, and a scroll bar's value can reach only
				// Maximum - LargeChange + 1. So 100 rows with one fixed and 20 visible give
				// Maximum 98 and a top value of 79, which shows rows 80 to 99; the current value
				// is pulled back within that limit.
				vScroll.Maximum = Math.Max( 0, rowsCount - fixedRows - 1 );
				vScroll.LargeChange = VisibleRows;
				vScroll.SmallChange = 1;
				vScroll.Value = Math.Min( vScroll.Value, Math.Max( 0, vScroll.Maximum - vScroll.LargeChange + 1 ) );
			}
			else
				vScroll.Value = 0;
			if( needH )
			{
				// Horizontal scrolling is in pixels over the total column width, with a page equal
				// to the cell area's width and a step of 20 pixels.
				hScroll.Maximum = Math.Max( 0, totalWidth - 1 );
				hScroll.LargeChange = Math.Max( 1, CellsArea.Width );
				hScroll.SmallChange = 20;
				hScroll.Value = Math.Min( hScroll.Value, Math.Max( 0, hScroll.Maximum - hScroll.LargeChange + 1 ) );
			}
			else
				hScroll.Value = 0;
			vScroll.Visible = needV;
			hScroll.Visible = needH;
		}

		/// <summary>
		/// Scrolls so the position's row, and its column unless fixed, are shown whole.
		/// </summary>
		internal void EnsureVisible( Position position )
		{
			// Fixed rows never scroll, so only a scrolled row moves the bar. A row above the first
			// one shown becomes the first; a row below the last one shown becomes the last. With
			// one fixed row, 20 visible and row 50 requested while rows 1 to 20 show, the value
			// becomes 50 - 1 - 20 + 1 = 30, showing rows 31 to 50.
			if( vScrollShown && position.Row >= fixedRows )
			{
				int first = FirstScrollRow;
				int visible = VisibleRows;
				int value = vScroll.Value;
				if( position.Row < first )
					value = position.Row - fixedRows;
				else if( position.Row >= first + visible )
					value = position.Row - fixedRows - visible + 1;
				vScroll.Value = Math.Max( 0, Math.Min( value, vScroll.Maximum - vScroll.LargeChange + 1 ) );
			}
			if( hScrollShown && position.Column >= fixedColumns && position.Column < columns.Count )
			{
				// The column's edges are measured in unscrolled pixels. The fixed columns' width
				// is summed too, because a column scrolled under them is hidden.
				int fixedWidth = 0;
				int left = 0;
				for( int c = 0; c < position.Column; c++ )
				{
					if( c < fixedColumns )
						fixedWidth += columns[c].Width;
					left += columns[c].Width;
				}
				int right = left + columns[position.Column].Width;
				int value = hScroll.Value;
				// The right edge is brought into view first and then the left edge, so a column
				// wider than the area ends with its left edge just past the fixed columns.
				if( right - value > CellsArea.Width )
					value = right - CellsArea.Width;
				if( left - value < fixedWidth )
					value = left - fixedWidth;
				hScroll.Value = Math.Max( 0, Math.Min( value, hScroll.Maximum - hScroll.LargeChange + 1 ) );
			}
		}

		private void ScrollValueChanged( object sender, EventArgs e )
		{
			// The hook runs before the repaint, so a subclass can react to the new scroll position
			// first.
			OnScrolled();
			Invalidate();
		}
		#endregion

		#region Cells
		/// <summary>
		/// Asks the GettingCell handlers for the cell at a position.
		/// </summary>
		protected ICellVirtual GetCell( Position position )
		{
			// Each call raises GettingCell afresh and nothing is cached, so a single paint asks
			// once for every cell it draws.
			PositionEventArgs e = new PositionEventArgs( position, null );
			OnGettingCell( e );
			return e.Cell;
		}

		protected virtual void OnGettingCell( PositionEventArgs e )
		{
			if( GettingCell != null )
				GettingCell( this, e );
		}

		/// <summary>
		/// The value of the cell at a position, or null.
		/// </summary>
		protected virtual object GetCellValue( Position position )
		{
			ICellVirtual cell = GetCell( position );
			// The position is handed to the cell as well, so one cell object can answer for many
			// positions.
			return cell == null ? null : cell.GetValue( position );
		}

		/// <summary>
		/// Called after the row or column count changed.
		/// </summary>
		protected virtual void OnRedim()
		{
		}

		/// <summary>
		/// Called when the values of the cells changed, as after a sort.
		/// </summary>
		protected virtual void OnCellsChanged()
		{
			Invalidate();
		}

		/// <summary>
		/// Called when the grid scrolled.
		/// </summary>
		protected virtual void OnScrolled()
		{
		}

		private void SortByHeader( Position position )
		{
			// Only a header cell that reports sorting as enabled sorts. Ascending turns to
			// Descending, and anything else, None included, turns to Ascending. The grid then
			// repaints through OnCellsChanged, which a subclass can override to reorder its rows.
			ColumnHeader header = GetCell( position ) as ColumnHeader;
			if( header == null )
				return;
			SortStatus status = header.GetSortStatus( position );
			if( !status.EnableSort )
				return;
			header.SetSortMode( position, status.Mode == GridSortMode.Ascending ? GridSortMode.Descending : GridSortMode.Ascending );
			OnCellsChanged();
		}

		private void CopySelection()
		{
			// Builds tab-separated text with one line per selected row, in the order SelectedRows
			// gives, covering every column including the fixed ones; null values become empty
			// fields. With nothing selected, the clipboard is left untouched.
			StringBuilder text = new StringBuilder();
			foreach( RowInfo row in selection.SelectedRows )
			{
				for( int c = 0; c < columns.Count; c++ )
				{
					object value = GetCellValue( new Position( row.Index, c ) );
					if( c > 0 )
						text.Append( '\t' );
					text.Append( value == null ? string.Empty : value.ToString() );
				}
				text.Append( Environment.NewLine );
			}
			if( text.Length > 0 )
				Clipboard.SetText( text.ToString() );
		}
		#endregion

		#region Painting
		protected override void OnPaint( PaintEventArgs e )
		{
			Graphics g = e.Graphics;
			// The whole client area is cleared first, so any strip beside a short last row or
			// column shows the background.
			using( Brush back = new SolidBrush( BackColor ) )
				g.FillRectangle( back, ClientRectangle );
			if( borderStyle == BorderStyle.Fixed3D )
				ControlPaint.DrawBorder3D( g, ClientRectangle, Border3DStyle.Sunken );
			else if( borderStyle == BorderStyle.FixedSingle )
				ControlPaint.DrawBorder( g, ClientRectangle, SystemColors.WindowFrame, ButtonBorderStyle.Solid );

			Rectangle area = CellsArea;
			// Nothing is drawn when there are no columns or when the cell area has no width or
			// height.
			if( columns.Count == 0 || area.Width <= 0 || area.Height <= 0 )
				return;
			// Clipping to the cell area keeps partly shown rows and columns off the border and the
			// scroll bars.
			g.SetClip( area );
			int h = RowHeight;
			int y = area.Top;
			// The fixed rows always paint at the top. The scrolled rows follow from FirstScrollRow
			// until the cell area's bottom, and the clip may cut the last one.
			for( int row = 0; row < fixedRows && row < rowsCount; row++, y += h )
				PaintRow( g, row, new Rectangle( area.Left, y, area.Width, h ) );
			for( int row = FirstScrollRow; row < rowsCount && y < area.Bottom; row++, y += h )
				PaintRow( g, row, new Rectangle( area.Left, y, area.Width, h ) );
			g.ResetClip();
			base.OnPaint( e );
		}

		private void PaintRow( Graphics g, int row, Rectangle bounds )
		{
			// Header rows get no background hook, selection or focus rectangle. For data rows the
			// hook paints first, and the selection highlight goes over it and replaces its text
			// colour.
			bool header = row < fixedRows;
			bool selected = !header && selection.Contains( row );
			Color foreColor = ForeColor;
			if( !header )
			{
				foreColor = PaintRowBackground( g, row, bounds );
				if( selected )
				{
					g.FillRectangle( SystemBrushes.Highlight, bounds );
					foreColor = SystemColors.HighlightText;
				}
			}
			// The scrolled columns first, then the fixed ones over them.
			for( int c = fixedColumns; c < columns.Count; c++ )
				PaintCell( g, new Position( row, c ), bounds, header, foreColor );
			// Cells of fixed columns are painted as headers, which fills their background, so they
			// hide the scrolled cells beneath them.
			for( int c = 0; c < fixedColumns && c < columns.Count; c++ )
				PaintCell( g, new Position( row, c ), bounds, true, foreColor );
			if( !header && Focused && row == selection.FocusPosition.Row )
				ControlPaint.DrawFocusRectangle( g, bounds );
		}

		private void PaintCell( Graphics g, Position position, Rectangle rowBounds, bool header, Color foreColor )
		{
			Rectangle r = new Rectangle( ColumnLeft( position.Column ), rowBounds.Top, columns[position.Column].Width, rowBounds.Height );
			// A cell with no width, or lying wholly left or right of the row, is skipped without
			// asking for its cell.
			if( r.Width <= 0 || r.Right <= rowBounds.Left || r.Left >= rowBounds.Right )
				return;
			object value;
			// Text is inset 3 pixels across and 2 pixels down from the cell edges.
			Rectangle textBounds = Rectangle.Inflate( r, -3, -2 );
			if( header )
			{
				ICellVirtual cell = GetCell( position );
				value = cell == null ? null : cell.GetValue( position );
				g.FillRectangle( SystemBrushes.Control, r );
				ControlPaint.DrawBorder3D( g, r, Border3DStyle.RaisedInner );
				foreColor = SystemColors.ControlText;
				ColumnHeader columnHeader = cell as ColumnHeader;
				GridSortMode mode = columnHeader == null ? GridSortMode.None : columnHeader.GetSortStatus( position ).Mode;
				// The sort arrow is an 8-pixel-wide triangle 12 pixels from the right edge,
				// pointing up for Ascending and down for Descending. It is drawn only in cells
				// wider than 16 pixels, and the text area gives up those 12 pixels.
				if( mode != GridSortMode.None && r.Width > 16 )
				{
					int x = r.Right - 12;
					int y = r.Top + r.Height / 2;
					Point[] arrow = mode == GridSortMode.Ascending
						? new Point[] { new Point( x, y + 2 ), new Point( x + 8, y + 2 ), new Point( x + 4, y - 2 ) }
						: new Point[] { new Point( x, y - 2 ), new Point( x + 8, y - 2 ), new Point( x + 4, y + 2 ) };
					g.FillPolygon( SystemBrushes.ControlDark, arrow );
					textBounds.Width -= 12;
				}
			}
			else
			{
				value = GetCellValue( position );
				using( Pen line = new Pen( SystemColors.ControlLight ) )
				{
					// Data cells get light grid lines on their right and bottom edges, drawn
					// inside the cell.
					g.DrawLine( line, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1 );
					g.DrawLine( line, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1 );
				}
			}
			string text = value == null ? null : value.ToString();
			if( text == null || text.Length == 0 || textBounds.Width <= 0 )
				return;
			// Text stays on one line and is cut with an ellipsis when it doesn't fit.
			using( StringFormat format = new StringFormat( StringFormatFlags.NoWrap ) )
			using( Brush brush = new SolidBrush( foreColor ) )
			{
				format.Trimming = StringTrimming.EllipsisCharacter;
				g.DrawString( text, Font, brush, textBounds, format );
			}
		}

		/// <summary>
		/// Paints the back of a data row and returns the colour of its text.
		/// </summary>
		protected virtual Color PaintRowBackground( Graphics g, int row, Rectangle bounds )
		{
			// The default paints nothing, leaving the control background, and keeps the grid's
			// fore colour.
			return ForeColor;
		}
		#endregion

		#region Mouse and keys
		protected override void OnMouseDown( MouseEventArgs e )
		{
			base.OnMouseDown( e );
			// Taking focus lets key handling and the focus rectangle work after a click.
			Focus();
			// A left press on a header column border starts a resize and does nothing else.
			if( e.Button == MouseButtons.Left && ColumnBorderAt( e.Location ) >= 0 )
			{
				resizingColumn = ColumnBorderAt( e.Location );
				return;
			}
			Position position = PositionAtPoint( e.Location, true );
			if( position.IsEmpty )
				return;
			// A header press only records the cell, and the sort waits for mouse up. On data rows,
			// Control and Shift go to the selection. A right press on an unselected row selects
			// only that row, while one on a selected row keeps the current selection.
			if( position.Row < fixedRows )
			{
				if( e.Button == MouseButtons.Left )
					pressedHeader = position;
			}
			else if( e.Button == MouseButtons.Left )
				selection.Select( position, ( ModifierKeys & Keys.Control ) != 0, ( ModifierKeys & Keys.Shift ) != 0 );
			else if( e.Button == MouseButtons.Right && !selection.Contains( position.Row ) )
				selection.Select( position, false, false );
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			base.OnMouseMove( e );
			if( resizingColumn >= 0 )
			{
				// The new width is the pointer's distance from the column's left edge, but at
				// least AutoSizeMinWidth. A column starting at 100 dragged to 150 becomes 50 wide.
				columns[resizingColumn].Width = Math.Max( autoSizeMinWidth, e.X - ColumnLeft( resizingColumn ) );
				return;
			}
			// When not resizing, the cursor becomes a split arrow over a header border. Dragging
			// with the left button extends the selection as a Shift press would, but only when the
			// pointer reaches another data row; a drag that began on a header does nothing.
			Cursor = ColumnBorderAt( e.Location ) >= 0 ? Cursors.VSplit : Cursors.Default;
			if( e.Button == MouseButtons.Left && pressedHeader.IsEmpty )
			{
				Position position = PositionAtPoint( e.Location, true );
				if( !position.IsEmpty && position.Row >= fixedRows && position.Row != selection.FocusPosition.Row )
					selection.Select( position, false, true );
			}
		}

		protected override void OnMouseUp( MouseEventArgs e )
		{
			base.OnMouseUp( e );
			if( resizingColumn >= 0 )
			{
				// Releasing the button ends a resize without checking for a sort.
				resizingColumn = -1;
				return;
			}
			if( !pressedHeader.IsEmpty )
			{
				Position position = pressedHeader;
				// The pressed header is always cleared, and a sort needs the release to land on
				// the same header cell.
				pressedHeader = Position.Empty;
				if( PositionAtPoint( e.Location, true ) == position )
					SortByHeader( position );
			}
		}

		protected override void OnMouseWheel( MouseEventArgs e )
		{
			base.OnMouseWheel( e );
			if( vScrollShown )
				vScroll.Value = Math.Max( 0, Math.Min( vScroll.Value - e.Delta / 120 * 3, vScroll.Maximum - vScroll.LargeChange + 1 ) );
		}

		protected override bool IsInputKey( Keys keyData )
		{
			// Returning true stops these keys from being used for dialog navigation and sends them
			// to OnKeyDown, but only for the groups switched on in SpecialKeys. Tab and Shift+Tab
			// are checked against separate flags.
			switch( keyData & Keys.KeyCode )
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
				case Keys.Right:
				case Keys.Home:
				case Keys.End:
					return ( specialKeys & GridSpecialKeys.Arrows ) != 0;
				case Keys.PageUp:
				case Keys.PageDown:
					return ( specialKeys & GridSpecialKeys.PageDownUp ) != 0;
				case Keys.Tab:
					return ( specialKeys & ( ( keyData & Keys.Shift ) != 0 ? GridSpecialKeys.ShiftTab : GridSpecialKeys.Tab ) ) != 0;
			}
			return base.IsInputKey( keyData );
		}

		protected override void OnKeyDown( KeyEventArgs e )
		{
			base.OnKeyDown( e );
			Position focus = selection.FocusPosition;
			// With no focus, the row starts one above the first data row, so Down lands on the
			// first data row. target stays int.MinValue when no row move applies.
			int row = focus.IsEmpty ? fixedRows - 1 : focus.Row;
			int column = focus.IsEmpty ? 0 : focus.Column;
			int target = int.MinValue;
			bool arrows = ( specialKeys & GridSpecialKeys.Arrows ) != 0;
			bool pages = ( specialKeys & GridSpecialKeys.PageDownUp ) != 0;
			switch( e.KeyCode )
			{
				case Keys.Up:
					if( arrows ) target = row - 1;
					break;
				case Keys.Down:
					if( arrows ) target = row + 1;
					break;
				case Keys.Home:
					if( arrows ) target = fixedRows;
					break;
				case Keys.End:
					if( arrows ) target = rowsCount - 1;
					break;
				case Keys.PageUp:
					// Page keys move by VisibleRows; from row 5 with 20 rows showing, Page Down
					// aims at row 25.
					if( pages ) target = row - VisibleRows;
					break;
				case Keys.PageDown:
					if( pages ) target = row + VisibleRows;
					break;
				case Keys.Left:
				case Keys.Right:
					// Left and Right scroll horizontally by the 20-pixel step rather than moving a
					// cell focus, and only while the horizontal bar is shown.
					if( arrows && hScrollShown )
					{
						int value = hScroll.Value + ( e.KeyCode == Keys.Left ? -hScroll.SmallChange : hScroll.SmallChange );
						hScroll.Value = Math.Max( 0, Math.Min( value, hScroll.Maximum - hScroll.LargeChange + 1 ) );
						e.Handled = true;
					}
					break;
				case Keys.Tab:
					if( ( specialKeys & ( e.Shift ? GridSpecialKeys.ShiftTab : GridSpecialKeys.Tab ) ) != 0 )
					{
						selection.FocusColumn( column + ( e.Shift ? -1 : 1 ) );
						e.Handled = true;
					}
					break;
				case Keys.C:
					if( e.Control && ( specialKeys & GridSpecialKeys.Ctrl_C ) != 0 )
					{
						CopySelection();
						e.Handled = true;
					}
					break;
			}
			if( target != int.MinValue && rowsCount > fixedRows )
			{
				// The target is clamped to the data rows, so Up on the first data row stays there,
				// and Shift extends the selection instead of replacing it. Grids with no data rows
				// ignore row keys.
				target = Math.Max( fixedRows, Math.Min( target, rowsCount - 1 ) );
				selection.Select( new Position( target, column ), false, e.Shift );
				e.Handled = true;
			}
		}

		protected override void OnResize( EventArgs e )
		{
			base.OnResize( e );
			// Only the scroll bars need redoing here, because ResizeRedraw already repaints.
			UpdateScrollBars();
		}

		protected override void OnFontChanged( EventArgs e )
		{
			base.OnFontChanged( e );
			// The font sets the row height, so the whole layout is redone.
			OnLayoutChanged();
		}

		protected override void OnGotFocus( EventArgs e )
		{
			base.OnGotFocus( e );
			// Repaints so that the focus rectangle appears or disappears.
			Invalidate();
		}

		protected override void OnLostFocus( EventArgs e )
		{
			base.OnLostFocus( e );
			Invalidate();
		}
		#endregion
	}
}
