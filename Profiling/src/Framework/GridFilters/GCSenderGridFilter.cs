/*
 * Turns its Sender option into a SQL condition on Send.Sender, and gives "(any)" as the
 * description text when no sender is set.
 */
using System;
using System.Text;

namespace Brareza.Profiling.Framework.GridFilters
{
	/// <summary>
	/// The sender twin of GCMessageTypeGridFilter; an empty or null sender applies no filter.
	/// </summary>
	[GridFilterDetails( "Sender", "Show GC messages sent by '?Sender?'.", GridFilterType.GC )]
	public class GCSenderGridFilter : GridFilter
	{
		private string sender;

		public GCSenderGridFilter()
		{
		}

		public override string GetSqlWhereClause( Type dataStoreType )
		{
			StringBuilder sb = new StringBuilder();
			if( sender != null &&
				sender.Length > 0 )
			{
				sb.Append( @"Send.Sender='" );
				// Single quotes are doubled to stay inside the literal: a'b becomes
				// Send.Sender='a''b'.
				sb.Append( sender.Replace( @"'", @"''" ) );
				sb.Append( @"'" );
			}
			return sb.ToString();
		}

		[GridFilterOption( "Sender" )]
		public string Sender
		{
			get { return sender; }
			set { sender = value; }
		}

		protected override string GetDescriptionOptionValue( GridFilterOption[] options, string optionName )
		{
			switch( optionName )
			{
				case "Sender":
					if( sender == null ||
						sender.Length == 0 )
						return "(any)";
					// A set sender falls through to the base description.
					break;
			}

			return base.GetDescriptionOptionValue( options, optionName );
		}
	}
}
