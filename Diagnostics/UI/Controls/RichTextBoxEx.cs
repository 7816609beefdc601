using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// A rich text box that holds links. A link shows its text, and a click on it raises
	/// LinkClicked with "text#target". The control keeps and hit-tests the links itself, so they
	/// need neither hidden text nor the native link format.
	/// </summary>
	public class RichTextBoxEx : RichTextBox
	{
		private class Link
		{
			public int Start;
			public int Length;
			public string LinkText;
		}

		private ArrayList links = new ArrayList();
		private string plainText;

		/// <summary>
		/// Raised once, at the first right click, with the control's own menu for handlers to extend.
		/// </summary>
		public event CreateContextMenuEventHandler CreateContextMenu;

		/// <summary>
		/// Replacing the whole text drops the links.
		/// </summary>
		public override string Text
		{
			get { return base.Text; }
			set
			{
				links.Clear();
				base.Text = value;
			}
		}

		/// <summary>
		/// Text put in at the selection takes the plain format, not that of a link before it.
		/// </summary>
		public override string SelectedText
		{
			get { return base.SelectedText; }
			set
			{
				int start = SelectionStart;
				base.SelectedText = value;
				Select( start, value.Length );
				SelectionColor = ForeColor;
				SelectionFont = Font;
				Select( start + value.Length, 0 );
			}
		}

		/// <summary>
		/// Sets the text the Copy item copies when nothing is selected; null means the shown text.
		/// </summary>
		public void SetPlainText( string text )
		{
			plainText = text;
		}

		/// <summary>
		/// Inserts a link at the caret.
		/// </summary>
		public void InsertLink( string text, string target )
		{
			InsertLink( text, target, SelectionStart );
		}

		/// <summary>
		/// Inserts a link showing text at position; a click on it reports "text#target".
		/// </summary>
		public void InsertLink( string text, string target, int position )
		{
			foreach( Link moved in links )
			{
				if( moved.Start >= position )
					moved.Start += text.Length;
			}

			Select( position, 0 );
			SelectedText = text;
			Select( position, text.Length );
			SelectionColor = Color.Blue;
			SelectionFont = new Font( Font, Font.Style | FontStyle.Underline );
			Select( position + text.Length, 0 );
			// Text typed or appended after the link is plain again.
			SelectionColor = ForeColor;
			SelectionFont = Font;

			Link link = new Link();
			link.Start = position;
			link.Length = text.Length;
			link.LinkText = text + "#" + target;
			links.Add( link );
		}

		private Link LinkAt( Point point )
		{
			int index = GetCharIndexFromPosition( point );
			foreach( Link link in links )
			{
				if( index >= link.Start && index < link.Start + link.Length )
					return link;
			}
			return null;
		}

		protected override void OnMouseMove( MouseEventArgs e )
		{
			base.OnMouseMove( e );
			Cursor = LinkAt( new Point( e.X, e.Y ) ) != null ? Cursors.Hand : Cursors.IBeam;
		}

		protected override void OnMouseUp( MouseEventArgs e )
		{
			base.OnMouseUp( e );
			if( e.Button == MouseButtons.Left && SelectionLength == 0 )
			{
				Link link = LinkAt( new Point( e.X, e.Y ) );
				if( link != null )
					OnLinkClicked( new LinkClickedEventArgs( link.LinkText ) );
			}
		}

		/// <summary>
		/// The menu is built at the first WM_CONTEXTMENU, which the base then shows.
		/// </summary>
		protected override void WndProc( ref Message m )
		{
			if( m.Msg == 0x007B && ContextMenu == null )
			{
				ContextMenu menu = new ContextMenu();
				menu.MenuItems.Add( "&Copy", new EventHandler( CopyClick ) );
				menu.MenuItems.Add( "Select &All", new EventHandler( SelectAllClick ) );
				CreateContextMenuEventArgs args = new CreateContextMenuEventArgs( menu );
				if( CreateContextMenu != null )
					CreateContextMenu( this, args );
				ContextMenu = args.ContextMenu;
			}
			base.WndProc( ref m );
		}

		private void CopyClick( object sender, EventArgs e )
		{
			string text = SelectionLength > 0 ? SelectedText : ( plainText != null ? plainText : base.Text );
			if( text.Length > 0 )
				Clipboard.SetDataObject( text, true );
		}

		private void SelectAllClick( object sender, EventArgs e )
		{
			SelectAll();
		}
	}
}
