using System;

namespace Brareza.Diagnostics.SourceGrid.Cells.Virtual
{
	/// <summary>
	/// Base of the virtual cells a grid's GettingCell handler hands out.
	/// </summary>
	public abstract class CellVirtual : ICellVirtual
	{
		private GridVirtual grid;

		public abstract object GetValue( Position position );

		public abstract void SetValue( Position position, object value );

		/// <summary>
		/// Ties the cell to the grid that shows it.
		/// </summary>
		public void BindToGrid( GridVirtual grid )
		{
			this.grid = grid;
		}

		public GridVirtual Grid
		{
			get { return grid; }
		}
	}
}
