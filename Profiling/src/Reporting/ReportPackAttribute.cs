using System;

namespace Brareza.Profiling.Reporting
{
	/// <summary>Names the repository folder ("$\Name") an assembly's reports go into.</summary>
	[AttributeUsage( AttributeTargets.Assembly, AllowMultiple = false )]
	public class ReportPackAttribute : Attribute
	{
		private string name;

		public ReportPackAttribute( string name )
		{
			this.name = name;
		}

		public string Name
		{
			get { return this.name; }
		}
	}
}
