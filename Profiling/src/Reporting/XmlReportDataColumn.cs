/*
 * Holds the settings of one report data column as public fields, set either one at a time after
 * the empty constructor or all at once by the full constructor.
 */
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	public class XmlReportDataColumn
	{
		public string Name;
		public string Format;
		public string LinkTo;
		public string LinkOn;
		public string Source;
		public string Expression;
		public string ColumnType;
		public bool Hidden;
		public IDictionary CustomProperties;

		public XmlReportDataColumn()
		{
		}

		/// <summary>
		/// Stores each argument as given, so CustomProperties refers to the caller's dictionary
		/// object and later changes to it show through this column.
		/// </summary>
		public XmlReportDataColumn(string name, string format, string linkTo, string linkOn, string source, string expression, string columnType, bool hidden, IDictionary customProperties)
		{
			Name = name;
			Format = format;
			LinkTo = linkTo;
			LinkOn = linkOn;
			Source = source;
			Expression = expression;
			ColumnType = columnType;
			Hidden = hidden;
			CustomProperties = customProperties;
		}
	}
}
