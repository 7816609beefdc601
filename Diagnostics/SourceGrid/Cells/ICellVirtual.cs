using System;

namespace Brareza.Diagnostics.SourceGrid.Cells
{
	/// <summary>
	/// A cell that holds no value of its own: the grid asks it for the value of each position it
	/// is handed out for.
	/// </summary>
	public interface ICellVirtual
	{
		object GetValue( Position position );

		void SetValue( Position position, object value );
	}
}
