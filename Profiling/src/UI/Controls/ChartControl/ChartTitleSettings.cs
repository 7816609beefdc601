/*
 * Holds a chart title's text, color and font on behalf of a Windows Forms control. While Color and
 * Font are unset they fall back to the owner's ForeColor and Font. Each real change to a property
 * invalidates the owner so it repaints. The ShouldSerialize methods let the designer persist only
 * explicitly set values, so inherited values keep following the owner.
 */
#region Using

using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;

#endregion

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	/// <summary>
	/// This class wraps the settings for a title.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public class ChartTitleSettings
	{
		private const string defaultText = "";

		private System.Drawing.Font font;
		private System.Windows.Forms.Control owner;
		/// <summary>
		/// Color.Empty marks the color as unset so the getter can inherit from the owner.
		/// </summary>
		private System.Drawing.Color color = System.Drawing.Color.Empty;
		private string text = defaultText;

		internal ChartTitleSettings( System.Windows.Forms.Control owner )
		{
			this.owner = owner;
		}

		[Description("Gets/sets a value representing the color used to display the title.")]
		public System.Drawing.Color Color
		{
			get
			{
				// Without an owner, an unset color is returned as Color.Empty.
				if( color == System.Drawing.Color.Empty && owner != null )
					return owner.ForeColor;
				else
					return color;
			}
			set
			{
				// Only an actual change invalidates the owner, which avoids needless repaints.
				if( color != value )
				{
					color = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		/// <summary>
		/// The designer finds this by naming convention: an explicit color is written to designer
		/// code, an inherited one is not.
		/// </summary>
		private bool ShouldSerializeColor()
		{
			return color != System.Drawing.Color.Empty;
		}

		[Description("Gets/sets a value representing the font used to display the title.")]
		public System.Drawing.Font Font
		{
			get
			{
				if( font == null && owner != null )
					return owner.Font;
				else
					return font;
			}
			set
			{
				if( font != value )
				{
					font = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		private bool ShouldSerializeFont()
		{
			return font != null;
		}

		[Description("Gets/sets a value representing the text of the title."),
		DefaultValue(defaultText)]
		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				// Null is stored as an empty string, so Text never returns null and matches the
				// empty default.
				if( value == null )
					value = string.Empty;
				
				if( text != value )
				{
					text = value;
					if( owner != null )
						owner.Invalidate();
				}
			}
		}

		public override string ToString()
		{
			// Shows the type name in parentheses in the property grid.
			return "(" + this.GetType().Name + ")";
		}

		/// <summary>
		/// Replaces the owner after construction; a null owner turns off both inheritance and
		/// repainting.
		/// </summary>
		internal void SetOwner( System.Windows.Forms.Control owner )
		{
			this.owner = owner;
		}

	}
}
