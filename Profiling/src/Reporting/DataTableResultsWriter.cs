/*
 * Builds a DataTable as an IResultsWriter target: the UpdateColumns overloads shape the columns,
 * WriteData appends rows and SetDefaultOrdering sets the default view's sort. Each wider
 * UpdateColumns overload first calls the next narrower one. It then lays its own per-column data
 * (format, expression, extra properties) over the columns that call left in place.
 */
using System;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	public class DataTableResultsWriter : IResultsWriter
	{
		DataTable table;
		public DataTableResultsWriter(DataTable table)
		{
			this.table = table;
		}

		public DataTableResultsWriter() : this(new DataTable())
		{
		}

		public DataTable Table
		{
			get { return table; }
		}

		public virtual void BeginResultSet(string resultSetName)
		{
			throw new NotSupportedException();
		}

		public virtual void BeginResultSet(string resultSetName, IDictionary customProperties)
		{
			throw new NotSupportedException();
		}

		public virtual void EndResultSet()
		{
			throw new NotSupportedException();
		}

		public virtual void UpdateColumns(params string[] columns)
		{
			UpdateColumns(columns, (Type[]) null);
		}
		/// <summary>
		/// Any old CustomFormat is removed first, so columns past the end of customFormat end up
		/// with no format at all.
		/// </summary>
		public virtual void UpdateColumns(string[] columns, Type[] types, string[] customFormat)
		{
			UpdateColumns(columns, types);
			
			for (int i = 0; i < table.Columns.Count; i++)
			{
				table.Columns[i].ExtendedProperties.Remove("CustomFormat");
				if (i < customFormat.Length)
					table.Columns[i].ExtendedProperties["CustomFormat"] = customFormat[i];
			}
		}

		public virtual void UpdateColumns(string[] columns, Type[] types, string[] customFormats, string[] expressions)
		{
			UpdateColumns(columns, types, customFormats);
			
			for (int i = 0; i < table.Columns.Count; i++)
			{
				try
				{
					// Clearing the expression before setting it keeps an old expression from
					// lingering; an expression the table rejects is only traced, and the loop goes
					// on to the next column.
					table.Columns[i].Expression = null;
					if (i < expressions.Length)
						table.Columns[i].Expression = expressions[i];
				}
				catch (Exception e)
				{
					Trace.WriteLine(e.ToString());
				}
			}
		}

		public virtual void UpdateColumns(string[] columns, Type[] types, string[] customFormats, string[] expressions, IDictionary[] customProperties)
		{
			UpdateColumns(columns, types, customFormats, expressions);
			
			for (int i = 0; i < table.Columns.Count; i++)
			{
				// Columns beyond customProperties are left alone; for the rest, entries are merged
				// into ExtendedProperties without clearing older keys.
				if (i >= customProperties.Length)
					return;

				PropertyCollection p = table.Columns[i].ExtendedProperties;
				IDictionary dict = customProperties[i];
				if (dict != null)
				{
					foreach (DictionaryEntry de in dict)
						p[de.Key] = de.Value;
				}
			}
		}

		public virtual void UpdateColumns(string[] columns, Type[] types)
		{
			// A null or empty types array means untyped columns; otherwise there must be exactly
			// one type per name.
			if (types != null && types.Length > 0 && types.Length != columns.Length)
				throw new ArgumentException("Column name and type count mismatch.");

			int i;
			for (i = 0; i < table.Columns.Count; i++)
			{
				if (i >= columns.Length)
					break;

				table.Columns[i].ColumnName = columns[i];
				table.Columns[i].Caption = columns[i];
				if (types != null && types.Length > 0)
					table.Columns[i].DataType = types[i];
			}

			// Existing columns are renamed in place, then the table grows or shrinks to fit. With
			// 3 columns and names {a,b}, i stops at 2 and column 2 is removed; with 1 column and
			// names {a,b,c}, columns b and c are added.
			if (i < columns.Length)
			{
				for (int j = i; j < columns.Length; j++)
				{
					if (types == null || types.Length == 0)
					{
						DataColumn cd = new DataColumn(columns[j]);
						cd.Caption = columns[j];
						table.Columns.Add(cd);
					}
					else
					{
						DataColumn cd = new DataColumn(columns[j], types[j]);
						cd.Caption = columns[j];
						table.Columns.Add(cd);
					}
				}
			}
			else
			{
				while (table.Columns.Count > i)
					table.Columns.RemoveAt(i);
			}
		}

		public virtual void SetDefaultOrdering(int column, bool ascending)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(table.Columns[column].ColumnName);
			if (ascending)
				sb.Append(" ASC");
			else
				sb.Append(" DESC");
			table.DefaultView.Sort = sb.ToString();
		}

		public virtual void WriteData(params object[] values)
		{
			if (values == null || values.Length != table.Columns.Count)
				throw new Exception("Value count mismatch.");
			table.Rows.Add(values);
		}
	}
}
