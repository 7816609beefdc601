/*
 * Holds the time-scale settings of a chart control and shows them in a property grid as an
 * expandable node. Every setter stores the new value and, only when it differs from the old one,
 * invalidates the owning control so it repaints. With no owner the value is just stored. SetOwner
 * lets the owner be replaced after construction.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Brareza.Profiling.UI.Controls.ChartControl
{
	[ TypeConverter( typeof( ExpandableObjectConverter ) ) ]
	public class ChartTimeScaleSettings
	{
		private Control owner;

		/// <summary>
		/// These constants feed both the field initializers and the DefaultValue attributes, so the
		/// designer sees the same defaults the fields start with.
		/// </summary>
		private const ChartTimeUnits defaultBaseUnit = ChartTimeUnits.Days;
		private ChartTimeUnits baseUnit = defaultBaseUnit;
		/// <summary>
		/// Both bounds start at midnight of the day the instance is created, which no attribute
		/// constant can hold, so these two properties carry no DefaultValue.
		/// </summary>
		private DateTime minimum = DateTime.Today;
		private DateTime maximum = DateTime.Today;

		private const int defaultMajorUnit = 7;
		private const int defaultMinorUnit = 1;
		private int majorUnit = defaultMajorUnit;
		private int minorUnit = defaultMinorUnit;

		private const bool defaultAutoScale = true;
		private bool autoScale = defaultAutoScale;

		#region Constructor


		internal ChartTimeScaleSettings(Control owner)
		{
			this.owner = owner;
		}


		#endregion Constructor

		#region Properties


		[ Description("Gets/sets a value representing the base unit of the scale.") ]
		[ DefaultValue(defaultBaseUnit) ]
		public ChartTimeUnits BaseUnit
		{
			get { return baseUnit; }
			set
			{
				if (baseUnit != value)
				{
					baseUnit = value;
					
					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		[ Description("Gets/sets a value representing the minimum value of the scale.") ]
		public DateTime Minimum
		{
			get { return minimum; }
			set
			{
				if (minimum != value)
				{
					minimum = value;

					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		[ Description("Gets/sets a value representing the maximum value of the scale.") ]
		public DateTime Maximum
		{
			get { return maximum; }
			set
			{
				if (maximum != value)
				{
					maximum = value;

					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		[ Description("Gets/sets a value representing the major unit value of the scale.") ]
		[ DefaultValue(defaultMajorUnit) ]
		public int MajorUnit
		{
			get { return majorUnit; }
			set
			{
				if (majorUnit != value)
				{
					majorUnit = value;

					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		[ Description("Gets/sets a value representing the minor unit value of the scale.") ]
		[ DefaultValue(defaultMinorUnit) ]
		public int MinorUnit
		{
			get { return minorUnit; }
			set
			{
				if (minorUnit != value)
				{
					minorUnit = value;

					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		[ Description("Gets/sets a value representing whether scale parameters are determined automaticaly or not.") ]
		[ DefaultValue(defaultAutoScale) ]
		public bool AutoScale
		{
			get { return autoScale; }
			set
			{
				if (autoScale != value)
				{
					autoScale = value;

					if (owner != null)
						owner.Invalidate();
				}
			}
		}


		#endregion Properties

		#region Methods
		
				
		/// <summary>
		/// Returns a string representation for this object.
		/// </summary>
		/// <returns>String representation.</returns>
		public override string ToString()
		{
			// Shown in the collapsed property grid row, for example "(ChartTimeScaleSettings)"; a
			// subclass shows its own type name.
			return "(" + GetType().Name + ")";
		}

		/// <summary>
		/// Points invalidation at another control, or at none if null.
		/// </summary>
		internal void SetOwner(Control owner)
		{
			this.owner = owner;
		}


		#endregion Methods
	}
}
