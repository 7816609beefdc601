using System;

using Brareza.Profiling.SQLProfiling;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// Shows the SQL events for the specified code event.
	/// </summary>
	[GridFilterDetails("CodeEvent", "Show SQL events from the code event '?EventID?'.", GridFilterType.Sql)]
	public class SqlCodeEventGridFilter : GridFilter
	{
		private string eventID;

		
		/// <summary>
		/// Initializes a new instance of the <see cref="SqlCodeEventGridFilter"/> class.
		/// </summary>
		public SqlCodeEventGridFilter()
		{
		}


		/// <summary>
		/// Gets the SQL that can be added to a WHERE clause.
		/// </summary>
		/// <param name="dataStoreType">The type of data store to get the SQL for.</param>
		/// <returns>The SQL.</returns>
		public override string GetSqlWhereClause(System.Type dataStoreType)
		{
			// For the Firebird store, eventID must parse as a GUID and is written in "B" form, for
			// example {xxxxxxxx-...}, which matches how the IDs are stored. Text that cannot be
			// parsed gives no filter instead of an error.
			if(dataStoreType == typeof(FbDataStoreSql))
			{
				try
				{
					// validate the GUID
					Guid guid = new Guid(this.eventID);

					// force the GUID to the correct string format
					return "Trace.EntryID IN (SELECT SqlEntryID FROM Prf_SqlCodeRefs WHERE CodeEntryID='" + guid.ToString("B") + "')";
				}
				catch
				{
					return string.Empty;
				}
			}
			else
			{
				if((eventID == null) || (eventID.Length == 0))
				{
					return string.Empty;
				}
				
				// Other stores use the raw text with quotes doubled, so O'x becomes O''x. An empty
				// or null id adds no condition.
				return "Trace.EntryID IN (SELECT SqlEntryID FROM Prf_SqlCodeRefs WHERE CodeEntryID='" + eventID.Replace("'", "''") + "')";
			}
		}


		/// <summary>
		/// Gets or sets the event ID.
		/// </summary>
		/// <value>The event ID.</value>
		[GridFilterOption("EventID")]
		public string EventID
		{
			get { return this.eventID; }
			set { this.eventID = value; }
		}


		protected override string GetDescriptionOptionValue(GridFilterOption[] options, string optionName)
		{
			switch(optionName)
			{
			case "EventID":
				if((eventID == null) || (eventID.Length == 0))
				{
					// An empty option is shown as "(any)" in the filter description, because it
					// adds no condition.
					return "(any)";
				}
				break;
			}

			return base.GetDescriptionOptionValue (options, optionName);
		}
	}
}
