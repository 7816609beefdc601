using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// An etched horizontal line that separates parts of a form.
	/// </summary>
	public class Divider : Control
	{
		public Divider()
		{
			SetStyle( ControlStyles.Selectable, false );
			SetStyle( ControlStyles.ResizeRedraw, true );
			TabStop = false;
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint( e );
			ControlPaint.DrawBorder3D( e.Graphics, 0, 0, Width, 2, Border3DStyle.Etched, Border3DSide.Top );
		}
	}
}
