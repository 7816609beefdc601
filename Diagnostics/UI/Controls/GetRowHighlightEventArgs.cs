using System;
using System.Drawing;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// Asks for the colours of a grid row. The colours start as the grid's highlight colours; a
	/// handler that sets IsHighlighted has the row painted with them, an empty colour leaving the
	/// grid's own.
	/// </summary>
	public class GetRowHighlightEventArgs : EventArgs
	{
		private int rowIndex;
		private Color highlightForeColor;
		private Color highlightBackColor;
		private bool isHighlighted;

		public GetRowHighlightEventArgs( int rowIndex, Color highlightForeColor, Color highlightBackColor )
		{
			this.rowIndex = rowIndex;
			this.highlightForeColor = highlightForeColor;
			this.highlightBackColor = highlightBackColor;
		}

		public int RowIndex
		{
			get { return rowIndex; }
		}

		public Color HighlightForeColor
		{
			get { return highlightForeColor; }
			set { highlightForeColor = value; }
		}

		public Color HighlightBackColor
		{
			get { return highlightBackColor; }
			set { highlightBackColor = value; }
		}

		public bool IsHighlighted
		{
			get { return isHighlighted; }
			set { isHighlighted = value; }
		}
	}

	public delegate void GetRowHighlightEventHandler( object sender, GetRowHighlightEventArgs e );
}
