using System;
using Brareza.Diagnostics.SourceGrid.Cells;

namespace Brareza.Diagnostics.SourceGrid
{
	/// <summary>
	/// The row and column of a cell in a grid.
	/// </summary>
	public struct Position
	{
		/// <summary>
		/// No cell.
		/// </summary>
		public static readonly Position Empty = new Position( -1, -1 );

		private int row;
		private int column;

		public Position( int row, int column )
		{
			this.row = row;
			this.column = column;
		}

		public int Row
		{
			get { return row; }
		}

		public int Column
		{
			get { return column; }
		}

		public bool IsEmpty
		{
			get { return row < 0 || column < 0; }
		}

		public override bool Equals( object obj )
		{
			return obj is Position && ( (Position) obj ).row == row && ( (Position) obj ).column == column;
		}

		public override int GetHashCode()
		{
			return ( row << 8 ) ^ column;
		}

		public static bool operator ==( Position a, Position b )
		{
			return a.row == b.row && a.column == b.column;
		}

		public static bool operator !=( Position a, Position b )
		{
			return !( a == b );
		}

		public override string ToString()
		{
			return row + ";" + column;
		}
	}

	/// <summary>
	/// Asks for the cell at a position; the handler sets Cell.
	/// </summary>
	public class PositionEventArgs : EventArgs
	{
		private Position position;
		private ICellVirtual cell;

		public PositionEventArgs( Position position, ICellVirtual cell )
		{
			this.position = position;
			this.cell = cell;
		}

		public Position Position
		{
			get { return position; }
		}

		public ICellVirtual Cell
		{
			get { return cell; }
			set { cell = value; }
		}
	}

	public delegate void PositionEventHandler( object sender, PositionEventArgs e );

	/// <summary>
	/// A rectangle of cells, from Start to End inclusive.
	/// </summary>
	public struct Range
	{
		private Position start;
		private Position end;

		public Range( Position start, Position end )
		{
			this.start = start;
			this.end = end;
		}

		public Position Start
		{
			get { return start; }
		}

		public Position End
		{
			get { return end; }
		}
	}
}
