/*
 * Holds one report's definition as public fields: its location, name, description, visibility,
 * per-report and global pre- and post-query lists, connection identifier, result sets and linked
 * report names.
 */
namespace Brareza.Profiling.Reporting
{
	public class XmlReportData
	{
		public string Path;
		public string Name;
		public string Description;
		public bool Hidden;
		public string[] PreQueries;
		public string[] PostQueries;
		public string[] GlobalPreQueries;
		public string[] GlobalPostQueries;
		public string ConnectionIdentifier;
		public XmlReportDataResultSet[] ResultSets;
		public string[] LinkedReports;

		/// <summary>
		/// Leaves every field null or false, so callers can fill the fields one by one.
		/// </summary>
		public XmlReportData()
		{
		}
		/// <summary>
		/// Stores each argument as given, arrays included, with no checks.
		/// </summary>
		public XmlReportData( string path, string name, string description, bool hidden, string[] preQueries, string[] postQueries, string[] globalPreQueries, string[] globalPostQueries, string connectionIdentifier, XmlReportDataResultSet[] resultSets, string[] linkedReports )
		{
			Path = path;
			Name = name;
			Description = description;
			Hidden = hidden;
			PreQueries = preQueries;
			PostQueries = postQueries;
			GlobalPreQueries = globalPreQueries;
			GlobalPostQueries = globalPostQueries;
			ConnectionIdentifier = connectionIdentifier;
			ResultSets = resultSets;
			LinkedReports = linkedReports;
		}
	}
}
