/*
 * Narrows GC messages to one message type. The MessageType option is exposed through the
 * GridFilterOption attribute and turned into a SQL condition on Send.Designation. While it is
 * unset, the filter's description shows "(any)".
 */
using System;
using System.Text;

namespace Brareza.Profiling.Framework.GridFilters
{
	[GridFilterDetails( "MessageType", "Show GC messages from of the type ?MessageType?.", GridFilterType.GC )]
	public class GCMessageTypeGridFilter : GridFilter
	{
		private string messageType;

		/// <summary>
		/// Default constructor.
		/// </summary>
		public GCMessageTypeGridFilter()
		{
		}

		/// <summary>
		/// Returns an empty string when no type is set, and dataStoreType is not consulted.
		/// </summary>
		public override string GetSqlWhereClause( Type dataStoreType )
		{
			StringBuilder sb = new StringBuilder();
			if( messageType != null &&
				messageType.Length > 0 )
			{
				if( sb.Length > 0 )
					sb.Append( " AND " );
				sb.Append( @"Send.Designation='" );
				// Single quotes are doubled, so a value like it's becomes 'it''s' and stays inside
				// the SQL string literal.
				sb.Append( messageType.Replace( @"'", @"''" ) );
				sb.Append( @"'" );
			}
			return sb.ToString();
		}

		[GridFilterOption( "MessageType" )]
		public string MessageType
		{
			get { return messageType; }
			set { messageType = value; }
		}

		protected override string GetDescriptionOptionValue( GridFilterOption[] options, string optionName )
		{
			switch( optionName )
			{
				case "MessageType":
					if( messageType == null ||
						messageType.Length == 0 )
						return "(any)";
					break;
			}

			return base.GetDescriptionOptionValue( options, optionName );
		}
	}
}
