using System;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Names an XML report definition of an assembly: an embedded resource when Embedded, else a
	/// file path.
	/// </summary>
	[AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
	public class XmlReportAttribute : Attribute
	{
		private string xmlFile;
		private bool embedded;

		public XmlReportAttribute( string xmlFile )
		{
			this.xmlFile = xmlFile;
		}

		public string XmlFile
		{
			get { return this.xmlFile; }
		}

		public bool Embedded
		{
			get { return this.embedded; }
			set { this.embedded = value; }
		}
	}
}
