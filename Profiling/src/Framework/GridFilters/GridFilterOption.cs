/*
 * Describes one editable option of a grid filter and reads or writes it on a filter object through
 * reflection. The constructor records the target property or field and its declared type. SetValue
 * converts the incoming value to that type, assigns it, and then notifies a GridFilter target that
 * its state changed; GetValue reads the member back. OptionValue is a separate slot that this
 * class only stores and returns.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;

namespace Brareza.Profiling.Framework.GridFilters
{
	public class GridFilterOption
	{
		private string name;
		private object[] validValues;
		private bool readOnly;
		private System.Object objectValue;
		private MemberInfo member;
		private Type memberType;

		public GridFilterOption( string name, Object[] validValues, bool readOnly, MemberInfo member )
		{
			this.name = name;
			this.validValues = validValues;
			this.readOnly = readOnly;
			this.member = member;

			// memberType stays null for any member that is neither a property nor a field.
			if( member != null )
			{
				if( member.MemberType == MemberTypes.Property )
				{
					PropertyInfo propertyInfo = (PropertyInfo)member;
					memberType = propertyInfo.PropertyType;
				}
				else if( member.MemberType == MemberTypes.Field )
				{
					FieldInfo fieldInfo = (FieldInfo)member;
					memberType = fieldInfo.FieldType;
				}
			}
		}

		public string Name
		{
			get { return name; }
		}

		public object[] ValidValues
		{
			get 
			{ 
				if( validValues == null )
				{
					return null;
				}

				// Returns a copy so callers cannot change the stored list of allowed values.
				return (object[])validValues.Clone();
			}
		}

		public bool ReadOnly
		{
			get { return readOnly; }
		}

		public object OptionValue
		{
			get { return objectValue; }
			set { objectValue = value; }
		}

		public virtual void SetValue(object o, object v)
		{
			if( v != null )
			{
				// Converts, for example, the string "5" to 5 for an int member; null is assigned
				// unconverted.
				v = Convert.ChangeType( v, this.memberType );
			}
			PropertyInfo propertyInfo;
			FieldInfo fieldInfo;
			if( member.MemberType == MemberTypes.Property )
			{
				propertyInfo = (PropertyInfo)member;
				propertyInfo.SetValue( o, v, null );
			}
			else if( member.MemberType == MemberTypes.Field )
			{
				fieldInfo = (FieldInfo)member;
				fieldInfo.SetValue( o, v );
			}

			// The notification comes after the assignment, so listeners see the new value.
			GridFilter filter = o as GridFilter;
			if( filter != null )
			{
				filter.NotifyStateChanged();
			}
		}

		public virtual object GetValue(object o)
		{
			if( member.MemberType == MemberTypes.Property )
			{
				PropertyInfo propertyInfo = (PropertyInfo)member;
				return propertyInfo.GetValue( o, BindingFlags.Instance | BindingFlags.GetProperty, null, null, null );
			}
			else if( member.MemberType == MemberTypes.Field )
			{
				FieldInfo fieldInfo = (FieldInfo)member;
				return fieldInfo.GetValue( o );
			}
			return null;
		}

		public MemberInfo Member
		{
			get { return this.member; }
		}

		public Type MemberType
		{
			get { return this.memberType; }
		}
	}
}
