/*
 * Drives a WindowGrid on a real, shown form to check five things: it fetches only the visible rows
 * from a virtual cell, scrolls to a focused row, selects a row by mouse, sorts through its header
 * cells and colours highlighted rows. ShowGrid wires one shared Store for every data cell and one
 * Header per column through the GettingCell event. Tests then find cells by pixel with PointOf and
 * send mouse events straight to the grid's protected handlers. Store logs each row it is asked
 * for, so the assertions read what the grid painted from that list, which is cleared between
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Brareza.Diagnostics.SourceGrid;
using Brareza.Diagnostics.SourceGrid.Cells;
using Brareza.Diagnostics.SourceGrid.Cells.Virtual;
using Brareza.Diagnostics.UI.Controls;
using Xunit;

namespace Brareza.Tests
{
	public class GridTests
	{
		/// <summary>
		/// Every data cell of the grid is this one object. GetValue logs the row index before
		/// returning text such as "r5c1", and the cells are read-only because SetValue throws.
		/// </summary>
		class Store : CellVirtual
		{
			public List<int> Rows = new List<int>();

			public override object GetValue( Position position )
			{
				Rows.Add( position.Row );
				return "r" + position.Row + "c" + position.Column;
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Keeps the sort mode the grid last set, so a test can read which header was asked to
		/// sort. GetSortStatus always reports the current mode together with true.
		/// </summary>
		class Header : Brareza.Diagnostics.SourceGrid.Cells.Virtual.ColumnHeader
		{
			public GridSortMode Mode = GridSortMode.None;

			public override object GetValue( Position position )
			{
				return "Column " + position.Column;
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}

			public override SortStatus GetSortStatus( Position p_Position )
			{
				return new SortStatus( Mode, true );
			}

			public override void SetSortMode( Position p_Position, GridSortMode p_Mode )
			{
				Mode = p_Mode;
			}
		}

		// Builds a grid as the Profiler's forms do: a header row of ColumnHeader cells over one
		// virtual store cell, handed out by GettingCell.
		static WindowGrid ShowGrid( Form form, Store store, Header[] headers, int dataRows )
		{
			WindowGrid grid = new WindowGrid();
			grid.Dock = DockStyle.Fill;
			form.ClientSize = new Size( 400, 300 );
			form.Controls.Add( grid );
			grid.FixedRows = 1;
			grid.Selection.SelectionMode = GridSelectionMode.Row;
			// Row 0 gets the header of the column asked for, and every other row gets the shared
			// store. The handler is attached before Redim and Show, so the grid's first lookups
			// already find cells.
			grid.GettingCell += delegate( object sender, PositionEventArgs e )
			{
				e.Cell = e.Position.Row == 0 ? (ICellVirtual) headers[e.Position.Column] : store;
			};
			foreach( Header header in headers )
				header.BindToGrid( grid );
			store.BindToGrid( grid );
			// One extra row holds the headers, so data rows are numbered 1 to dataRows. With
			// 100000 data rows, the last one is row 100000.
			grid.Redim( dataRows + 1, headers.Length );
			form.Show();
			// Pumps pending messages so the grid is laid out and sized before callers measure
			// positions on it.
			Application.DoEvents();
			return grid;
		}

		static Point PointOf( WindowGrid grid, int row, int column )
		{
			// Scans every pixel row and every fourth pixel column, then returns a point 10 to the
			// right of and 4 below the first hit, so the click lands inside the cell rather than
			// on its edge.
			for( int y = 0; y < grid.ClientSize.Height; y++ )
				for( int x = 0; x < grid.ClientSize.Width; x += 4 )
					if( grid.PositionAtPoint( new Point( x, y ), true ) == new Position( row, column ) )
						return new Point( x + 10, y + 4 );
			// Reached when the row is scrolled off screen, so callers may only ask for visible
			// rows.
			throw new Exception( "row " + row + " is not shown" );
		}

		static void Mouse( Control control, string handler, Point point, Keys modifiers )
		{
			// Control.ModifierKeys can't be set, so a shift click is a click after another one.
			MethodInfo method = typeof( Control ).GetMethod( handler, BindingFlags.Instance | BindingFlags.NonPublic );
			// Calls the protected handler directly through reflection, because the control has no
			// public way to receive a mouse event.
			method.Invoke( control, new object[] { new MouseEventArgs( MouseButtons.Left, 1, point.X, point.Y, 0 ) } );
		}

		static void Click( Control control, Point point )
		{
			Mouse( control, "OnMouseDown", point, Keys.None );
			Mouse( control, "OnMouseUp", point, Keys.None );
		}

		[Fact]
		public void WindowGridShowsVisibleRowsScrollsSelectsAndSortsThroughHeaders()
		{
			using( Form form = new Form() )
			{
				Store store = new Store();
				Header[] headers = { new Header(), new Header(), new Header() };
				WindowGrid grid = ShowGrid( form, store, headers, 100000 );
				List<int> changes = new List<int>();
				grid.Selection.SelectionChange += delegate( object sender, SelectionChangeEventArgs e )
				{
					if( e.EventType == SelectionChangeEventType.SelectionChanged )
						changes.Add( e.Range.Start.Row );
				};

				// Painting asks the store only for the rows on screen.
				grid.Refresh();
				// The first data row is row 1. No fetched row passes 30 at this window height, so
				// the store was asked only for visible rows and not for all 100000.
				Assert.Contains( 1, store.Rows );
				Assert.InRange( Max( store.Rows ), 5, 30 );

				// Focusing the last row scrolls to it, so the rows asked for are the last ones.
				store.Rows.Clear();
				grid.Selection.Focus( new Position( 100000, 0 ) );
				grid.Refresh();
				Assert.Contains( 100000, store.Rows );
				// After scrolling, only rows near the end were fetched: the smallest lies within
				// 30 of row 100000.
				Assert.InRange( Min( store.Rows ), 99970, 100000 );
				Assert.Equal( 100000, grid.Selection.FocusRow.Index );

				// A click selects the row under the mouse and reports it.
				Click( grid, PointOf( grid, 99990, 1 ) );
				Assert.Equal( 99990, grid.Selection.FocusRow.Index );
				Assert.Single( grid.Selection.SelectedRows );
				// changes holds the start row of each SelectionChanged event, so its last entry is
				// the row just clicked.
				Assert.Equal( 99990, changes[changes.Count - 1] );

				// A header click asks that header to sort, ascending then descending, and the
				// rows are fetched again.
				store.Rows.Clear();
				Click( grid, PointOf( grid, 0, 2 ) );
				Assert.Equal( GridSortMode.Ascending, headers[2].Mode );
				// Only the clicked header's mode changes; header 0 was never asked and stays None.
				Assert.Equal( GridSortMode.None, headers[0].Mode );
				Click( grid, PointOf( grid, 0, 2 ) );
				Assert.Equal( GridSortMode.Descending, headers[2].Mode );
				grid.Refresh();
				// After re-sorting, the grid reads from the store again, including row 99990 that
				// is still on screen.
				Assert.Contains( 99990, store.Rows );
			}
		}

		[Fact]
		public void GetRowHighlightColoursRowUntilHighlightingIsInvalidated()
		{
			using( Form form = new Form() )
			{
				Store store = new Store();
				WindowGrid grid = ShowGrid( form, store, new Header[] { new Header(), new Header() }, 50 );
				grid.HighlightBackColor = Color.Red;
				int highlighted = 2;
				// The handler reads the captured variable highlighted each time it runs, so the
				// test can change which row qualifies without attaching a new handler.
				grid.GetRowHighlight += delegate( object sender, GetRowHighlightEventArgs e )
				{
					// As the Profiler's handlers do: start from the grid's colours.
					if( e.RowIndex == highlighted )
						e.IsHighlighted = true;
				};
				grid.InvalidateDataAndHighlighting();

				// Beyond the two 80 pixel columns only the row's back colour is painted.
				Assert.Equal( Color.Red.ToArgb(), BackAt( grid, 2 ) );
				Assert.NotEqual( Color.Red.ToArgb(), BackAt( grid, 3 ) );

				highlighted = 3;
				// The grid keeps the answers it already got, so row 2 stays red although the
				// handler now picks row 3, until InvalidateHighlighting discards them.
				Assert.Equal( Color.Red.ToArgb(), BackAt( grid, 2 ) );
				grid.InvalidateHighlighting();
				Assert.NotEqual( Color.Red.ToArgb(), BackAt( grid, 2 ) );
				Assert.Equal( Color.Red.ToArgb(), BackAt( grid, 3 ) );
			}
		}

		static int BackAt( WindowGrid grid, int row )
		{
			// Renders the whole grid off screen and samples the pixel at x 300, past the columns,
			// at the height PointOf finds for the row. The row must be visible, or PointOf throws.
			using( Bitmap bitmap = new Bitmap( grid.Width, grid.Height ) )
			{
				grid.DrawToBitmap( bitmap, new Rectangle( Point.Empty, grid.Size ) );
				return bitmap.GetPixel( 300, PointOf( grid, row, 0 ).Y ).ToArgb();
			}
		}

		static int Max( List<int> values )
		{
			// On an empty list this returns int.MinValue, which fails the InRange check instead of
			// throwing.
			int max = int.MinValue;
			foreach( int value in values )
				max = Math.Max( max, value );
			return max;
		}

		static int Min( List<int> values )
		{
			// On an empty list this returns int.MaxValue, which fails range checks in the same
			// way.
			int min = int.MaxValue;
			foreach( int value in values )
				min = Math.Min( min, value );
			return min;
		}
	}
}
