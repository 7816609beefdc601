/*
 * Defines the base for grid filters: each concrete filter builds a SQL WHERE fragment for a given
 * data store type and describes itself from the description text of its
 * GridFilterDetailsAttribute. Public members marked with GridFilterOptionAttribute become options.
 * GetOptions reads their current values, and the description code substitutes those values into
 * ?Name? placeholders, either as plain text or keeping a ?Name:value? markup. Changing Enabled
 * raises EnabledChanged, while callers signal other changes through NotifyStateChanged, which
 * raises StateChanged.
 */
using System;
using System.Collections;
using System.Reflection;

using System.Text;

namespace Brareza.Profiling.Framework.GridFilters
{
	public abstract class GridFilter
	{
		/// <summary>
		/// Cached result of the attribute lookup; while the type carries no such attribute it stays
		/// null and the lookup repeats on every call.
		/// </summary>
		private GridFilterDetailsAttribute detailsAttribute;
		
		private bool enabled = true;
		

		public GridFilter()
		{
		}


		public abstract string GetSqlWhereClause(Type dataStoreType);

		
		public virtual string GetDescription()
		{
			return this.GetDescription(false);
		}

		public virtual string GetDescriptionMarkup()
		{
			return this.GetDescription(true);
		}


		/// <summary>
		/// Walks the description text, copying literal text and replacing each ?Name? pair. Example
		/// with option Count = 5 and text "Show ?Count? rows": plain gives "Show 5 rows", markup
		/// gives "Show ?Count:5? rows". A '?' with no closing partner, or a '?' as the last
		/// character, ends the scan, and the rest is copied as is. Expects the filter type to carry
		/// GridFilterDetailsAttribute.
		/// </summary>
		private string GetDescription(bool includeMarkup)
		{
			GridFilterDetailsAttribute detailsAttribute = this.GetDetailsAttribute();
			GridFilterOption[] options = this.GetOptions();
			StringBuilder result = new StringBuilder();

			string text = detailsAttribute.Description;

			int pos = 0;
			int start = text.IndexOf('?');
			while (start >= 0 && start < text.Length - 1)
			{
				int end = text.IndexOf('?', start + 1);
				if (end < 0)
					break;

				string optionName = text.Substring(start + 1, end - start - 1);

				if (start > pos)
				{
					string part = text.Substring(pos, start - pos);
					result.Append(part);
				}

				// An unmatched name comes back as itself, so markup then reads ?Name:Name?; only a
				// null DateTime option yields the bare ?Name? form.
				string value = GetDescriptionOptionValue(options, optionName);
				if (includeMarkup)
				{
					result.Append("?");
					result.Append(optionName);

					if (!(value == null || value.Length == 0))
					{
						result.Append(":");
						result.Append(value);
					}

					result.Append("?");
				}
				else
				{
					if (!(value == null || value.Length == 0))
						result.Append(value);
					else
						result.Append(optionName);
				}


				// Resume after the closing '?'; pos also marks where the trailing literal text
				// starts once the loop ends.
				pos = end + 1;

				if (pos >= text.Length)
					break;

				start = text.IndexOf('?', pos);
			}

			if (pos < text.Length)
				result.Append(text.Substring(pos));

			return result.ToString();
		}


		/// <summary>
		/// Matches names case-insensitively, and if several options match, the last one wins.
		/// DateTime values are formatted to the millisecond, a null DateTime becomes empty, and any
		/// other value that converts to an empty string, including null, becomes "(unknown)".
		/// </summary>
		protected virtual string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			string value = optionName;

			foreach (GridFilterOption option in options)
			{
				if (CaseInsensitiveComparer.DefaultInvariant.Compare(option.Name, optionName) == 0)
				{
					if (option.MemberType == typeof(DateTime))
					{
						if (option.OptionValue == null)
						{
							value = string.Empty;
						}
						else
						{
							value = ((DateTime) option.OptionValue).ToString("yyyy-MM-dd HH:mm:ss.fff");
						}
					}
					else
					{
						value = Convert.ToString(option.OptionValue);
						if (value.Length == 0)
							value = "(unknown)";
					}
				}
			}

			return value;
		}


		private GridFilterDetailsAttribute GetDetailsAttribute()
		{
			if (this.detailsAttribute == null)
			{
				object[] attributes = this.GetType().GetCustomAttributes(typeof(GridFilterDetailsAttribute), true);

				if (attributes != null && attributes.Length > 0)
				{
					this.detailsAttribute = (GridFilterDetailsAttribute) attributes[0];
				}
			}

			return this.detailsAttribute;
		}


		public bool Enabled
		{
			get 
			{
				return this.enabled;
			}
			set
			{
				// Only a real change raises EnabledChanged.
				if (this.enabled == value)
					return;

				this.enabled = value;
				OnEnabledChanged();
			}
		}


		
		event EventHandler enabledChangedEvent;
		protected virtual void OnEnabledChanged()
		{
			if (this.enabledChangedEvent != null)
				enabledChangedEvent(this, EventArgs.Empty);
		}
		/// <summary>
		/// Subscriptions are added and removed under a lock on the filter instance.
		/// </summary>
		public event EventHandler EnabledChanged
		{
			add { lock(this) { enabledChangedEvent += value; } }
			remove { lock(this) { enabledChangedEvent -= value; } }
		}

		


		event EventHandler stateChangedEvent;
		protected virtual void OnStateChanged()
		{
			if (this.stateChangedEvent != null)
				stateChangedEvent(this, EventArgs.Empty);
		}
		public event EventHandler StateChanged
		{
			add { lock(this) { stateChangedEvent += value; } }
			remove { lock(this) { stateChangedEvent -= value; } }
		}


		/// <summary>
		/// Lets outside code raise StateChanged after changing a filter's options.
		/// </summary>
		public void NotifyStateChanged()
		{
			this.OnStateChanged();
		}




		/// <summary>
		/// Builds fresh option objects on each call and fills each one with the member's current
		/// value on this instance.
		/// </summary>
		public virtual GridFilterOption[] GetOptions()
		{
			GridFilterOption[] options = GetOptions(this.GetType());


			if (options != null && options.Length > 0)
			{
				foreach (GridFilterOption option in options)
				{
					// Determine the current value of the option
					option.OptionValue = option.GetValue(this);
				}
			}


			return options;
		}

		/// <summary>
		/// Scans the public members of the type; for each member with GridFilterOptionAttribute,
		/// the first such attribute gives the name, valid values and read-only flag. Order follows
		/// GetMembers, which does not guarantee declaration order. Throws ArgumentException for
		/// types not derived from GridFilter.
		/// </summary>
		public static GridFilterOption[] GetOptions(Type gridFilterType)
		{
			if (!typeof(GridFilter).IsAssignableFrom(gridFilterType))
				throw new ArgumentException("The given type does not derive from GridFilter.", "gridFilterType");

			ArrayList options = new ArrayList();

			MemberInfo[] members = gridFilterType.GetMembers();
			foreach (MemberInfo member in members)
			{
				// Get the GridFilterOptionAttribute, if any
				object[] attributes = member.GetCustomAttributes(typeof(GridFilterOptionAttribute), true);
				if (attributes != null && attributes.Length > 0)
				{
					// Construct a GridFilterOption for the local member
					GridFilterOptionAttribute attribute = (GridFilterOptionAttribute) attributes[0];
					GridFilterOption option = new GridFilterOption(attribute.Name, attribute.ValidValues, attribute.ReadOnly, member);

					options.Add(option);
				}
			}

			return (GridFilterOption[]) options.ToArray(typeof(GridFilterOption));
		}
		
	}




	[GridFilterDetailsAttribute("Errors", "Show SQL events that failed.", GridFilterType.Sql)]
	public class SqlErrorsGridFilter : GridFilter
	{
		public SqlErrorsGridFilter()
		{
		}


		/// <summary>
		/// The FbDataStoreSql store compares against the empty string, and every other store type
		/// uses DATALENGTH. Both skip rows with no error text or with text starting with "Return
		/// Value:".
		/// </summary>
		public override string GetSqlWhereClause(Type dataStoreType)
		{
			if (dataStoreType == typeof(Brareza.Profiling.SQLProfiling.FbDataStoreSql))
				return "ErrorCondition IS NOT NULL AND ErrorCondition NOT LIKE 'Return Value:%' AND ErrorCondition <> ''";
			else
				return "ErrorCondition IS NOT NULL AND ErrorCondition NOT LIKE 'Return Value:%' AND DATALENGTH(ErrorCondition) > 0";
		}
	}




	[GridFilterDetailsAttribute("Advanced", "Show code events that match a custom SQL WHERE clause.", GridFilterType.Code)]
	public class CodeAdvancedGridFilter : GridFilter
	{
		private string whereClause;


		public CodeAdvancedGridFilter()
		{
		}


		/// <summary>
		/// Being an option, the clause is listed by GetOptions and can fill a ?WhereClause?
		/// placeholder.
		/// </summary>
		[GridFilterOptionAttribute("WhereClause")]
		public string WhereClause
		{
			get { return this.whereClause; }
			set { this.whereClause = value; }
		}


		/// <summary>
		/// Returns the user's text unchanged and ignores the store type; null becomes an empty
		/// string.
		/// </summary>
		public override string GetSqlWhereClause(Type dataStoreType)
		{
			if (this.whereClause == null)
				return string.Empty;
			else
				return this.whereClause;
		}
	}
}
