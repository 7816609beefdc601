using System;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Places a report type in the repository: ReportPath is the path below the report pack,
	/// its last segment being the report's name.
	/// </summary>
	[AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
	public class ReportAttribute : Attribute
	{
		private string reportPath = string.Empty;
		private ReportType type = ReportType.Custom;
		private string description = string.Empty;
		private bool hidden;

		public ReportAttribute()
		{
		}

		public ReportAttribute( string reportPath, ReportType type, string description )
		{
			this.reportPath = reportPath;
			this.type = type;
			this.description = description;
		}

		public string ReportPath
		{
			get { return this.reportPath; }
		}

		public ReportType Type
		{
			get { return this.type; }
		}

		public string Description
		{
			get { return this.description; }
		}

		public bool Hidden
		{
			get { return this.hidden; }
			set { this.hidden = value; }
		}
	}
}
