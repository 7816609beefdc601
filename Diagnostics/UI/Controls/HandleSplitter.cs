using System;
using System.Drawing;
using System.Windows.Forms;

namespace Brareza.Diagnostics.UI.Controls
{
	/// <summary>
	/// Whether the panel beside a HandleSplitter is shown or collapsed.
	/// </summary>
	public enum HandleSplitterMode
	{
		Expanded,
		Collapsed
	}

	/// <summary>
	/// A splitter with a grip drawn at its middle; the grip's arrow points the way the panel
	/// beside it would go.
	/// </summary>
	public class HandleSplitter : Splitter
	{
		private HandleSplitterMode mode;

		public HandleSplitter()
		{
			SetStyle( ControlStyles.ResizeRedraw, true );
		}

		public HandleSplitterMode Mode
		{
			get { return mode; }
			set
			{
				mode = value;
				Invalidate();
			}
		}

		protected override void OnPaint( PaintEventArgs e )
		{
			base.OnPaint( e );

			bool vertical = Dock == DockStyle.Left || Dock == DockStyle.Right || Dock == DockStyle.None;
			int length = Math.Min( 60, vertical ? Height : Width );
			Rectangle grip = vertical
				? new Rectangle( 1, ( Height - length ) / 2, Width - 2, length )
				: new Rectangle( ( Width - length ) / 2, 1, length, Height - 2 );
			ControlPaint.DrawBorder3D( e.Graphics, grip, Border3DStyle.RaisedInner );

			// The arrow points towards the docked side while the panel is shown, away when collapsed.
			bool towardsDock = mode == HandleSplitterMode.Expanded;
			bool pointsBack = ( Dock == DockStyle.Left || Dock == DockStyle.Top || Dock == DockStyle.None ) == towardsDock;
			int cx = grip.Left + grip.Width / 2;
			int cy = grip.Top + grip.Height / 2;
			Point[] arrow;
			if( vertical )
			{
				int d = pointsBack ? -2 : 2;
				arrow = new Point[] { new Point( cx + d, cy ), new Point( cx - d, cy - 4 ), new Point( cx - d, cy + 4 ) };
			}
			else
			{
				int d = pointsBack ? -2 : 2;
				arrow = new Point[] { new Point( cx, cy + d ), new Point( cx - 4, cy - d ), new Point( cx + 4, cy - d ) };
			}
			using( Brush brush = new SolidBrush( SystemColors.ControlDarkDark ) )
			{
				e.Graphics.FillPolygon( brush, arrow );
			}
		}
	}
}
