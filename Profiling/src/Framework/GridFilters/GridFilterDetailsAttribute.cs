/*
 * Holds immutable class-level metadata for a grid filter: a name, a description text and a
 * GridFilterType category, set once through the constructor; a class can carry only one.
 */
using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	[AttributeUsage( AttributeTargets.Class, AllowMultiple = false )]
	public sealed class GridFilterDetailsAttribute : Attribute
	{
		private string name;
		private string description;
		private GridFilterType type;

		public GridFilterDetailsAttribute( string name, string description, GridFilterType type )
		{
			this.name = name;
			this.description = description;
			this.type = type;
		}

		public string Name
		{
			get { return name; }
		}

		public string Description
		{
			get { return description; }
		}

		public GridFilterType Type
		{
			get { return type; }
		}
	}
}
