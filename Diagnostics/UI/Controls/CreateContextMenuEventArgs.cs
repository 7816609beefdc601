using System;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// Raised by a control right before it shows its context menu, so that handlers can add items.
	/// </summary>
	public class CreateContextMenuEventArgs : EventArgs
	{
		private ContextMenu contextMenu;

		public CreateContextMenuEventArgs( ContextMenu contextMenu )
		{
			this.contextMenu = contextMenu;
		}

		public ContextMenu ContextMenu
		{
			get { return contextMenu; }
		}
	}

	public delegate void CreateContextMenuEventHandler( object sender, CreateContextMenuEventArgs e );
}
