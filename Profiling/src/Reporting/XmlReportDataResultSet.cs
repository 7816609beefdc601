/*
 * Holds the settings of one report result set: a name and query, its column definitions, a default
 * sort column and order, a horizontal-layout flag, a post-processor name and a dictionary of
 * custom properties.
 */
namespace Brareza.Profiling.Reporting
{
	using System.Xml.Serialization;
	using System.Xml.XPath;
	using System.Xml.Schema;
	using System.Web;
	using System.Web.UI;
	using System.Collections;

	public class XmlReportDataResultSet
	{
		public string	Name;
		public string	Query;
		public XmlReportDataColumn[] Columns;
		public string	DefaultSortColumn;
		public DefaultSortOrder DefaultSortOrder;
		public bool		Horizontal;
		public string	PostProcessor;
		public IDictionary CustomProperties;

		public XmlReportDataResultSet()
		{
		}

		/// <summary>
		/// Copies each argument into the field of the same name. Nothing is checked, so a null
		/// array or dictionary is stored as null.
		/// </summary>
		public XmlReportDataResultSet(string name, string query, XmlReportDataColumn [] columns, string defaultSortColumn, DefaultSortOrder defaultSortOrder, bool horizontal, string postProcessor, IDictionary customProperties)
		{
			Name					= name;
			Query					= query;
			Columns					= columns;
			DefaultSortColumn		= defaultSortColumn;
			DefaultSortOrder		= defaultSortOrder;
			Horizontal				= horizontal;
			PostProcessor			= postProcessor;
			CustomProperties		= customProperties;
		}
	}
}
