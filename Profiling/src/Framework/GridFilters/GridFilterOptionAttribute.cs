/*
 * Marks a property or field as a named filter option, optionally with a list of valid values and a
 * read-only flag, all fixed at construction.
 */
using System;

namespace Brareza.Profiling.Framework.GridFilters
{
	[AttributeUsage( AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false )]
	public sealed class GridFilterOptionAttribute : Attribute
	{
		private	string		name;
		private object[]	validValues;

		private bool readOnly;

		public GridFilterOptionAttribute( String name )
			: this( name, null, false )
		{
		}

		public GridFilterOptionAttribute( String name, object[] validValues )
			: this( name, validValues, false )
		{
		}

		public GridFilterOptionAttribute( String name, object[] validValues, bool readOnly )
		{
			this.name = name;
			this.validValues = validValues;
			this.readOnly = readOnly;
		}

		public String Name
		{
			get
			{
				return this.name;
			}
		}

		public object[] ValidValues
		{
			get
			{
				if( this.validValues == null )
					return null;

				// Returns a copy so callers cannot replace entries in the attribute's own array;
				// the copy is shallow, so element objects are shared.
				return	(object[])this.validValues.Clone();
			}
		}

		public bool ReadOnly
		{
			get
			{
				return	this.readOnly;
			}
		}
	}
}
