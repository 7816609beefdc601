using System;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// Carries the context menu a control is building, so handlers can add their items to it.
	/// </summary>
	public class CreateContextMenuEventArgs : EventArgs
	{
		public ContextMenu ContextMenu { get; set; }
	}

	public delegate void CreateContextMenuEventHandler(object sender, CreateContextMenuEventArgs e);
}
