/*
 * Holds the title and label settings both axes share, each made with the same owner control so
 * their changes repaint it. The scale settings are added by derived classes. ToString returns only
 * the type name in brackets, which an ExpandableObjectConverter shows as the collapsed value in a
 * property grid.
 */
using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// What every axis has: a title and labels. The scale comes with the derived axis.
	/// </summary>
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public abstract class ChartAxisSettingsBase
	{
		private ChartTitleSettings title;
		private ChartLabelSettings labels;


		/// <summary>
		/// Both parts get the owner now; SetOwner can point them at another control later.
		/// </summary>
		internal ChartAxisSettingsBase( Control owner )
		{
			title = new ChartTitleSettings( owner );
			labels = new ChartLabelSettings( owner );
		}


		[ Description( "Determines the display settings for the title of the axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartTitleSettings Title
		{
			get { return title; }
		}


		[ Description( "Determines the display settings for the labels of the axis." ) ]
		[ DesignerSerializationVisibility( DesignerSerializationVisibility.Content ) ]
		public ChartLabelSettings Labels
		{
			get { return labels; }
		}


		public override string ToString()
		{
			return "(" + GetType().Name + ")";
		}


		/// <summary>
		/// Re-points the title and labels to the given control; virtual so a derived axis can pass
		/// it on to more parts.
		/// </summary>
		internal virtual void SetOwner( Control owner )
		{
			title.SetOwner( owner );
			labels.SetOwner( owner );
		}
	}
}
