using System;
using System.Diagnostics;
using System.Data;
using System.Collections;
using System.Xml;
using System.Text;
using System.Web;
using System.Threading;

namespace Brareza.Profiling.Reporting
{
	#region HtmlRenderer class 

	[Report(Hidden = true)]
	public class HtmlRenderer
	{
		/// <summary>
		/// Records which Render overload started the run. Only DataSet mode changes output:
		/// EndRender then writes the date and user footer, and WriteTD tries in-page links before
		/// falling back to drilldown URLs.
		/// </summary>
		protected enum RenderMode
		{
			DataTable,
			MultiDataTable,
			DataSet
		}

		/// <summary>
		/// Carries the mode through the nested calls of one render without passing it as a
		/// parameter. Dispose clears the slot whatever instance it holds, while the Render methods
		/// clear it directly instead.
		/// </summary>
		protected class RenderOptions : IDisposable
		{
			private RenderMode mode;
			public RenderOptions(RenderMode mode)
			{
				this.mode = mode;
			}

			public RenderMode Mode
			{
				get { return mode; }
			}

			/// <summary>
			/// The slot is allocated once per type, but Thread.SetData keeps a separate value per
			/// thread, so each thread sees only the options it set itself.
			/// </summary>
			private static LocalDataStoreSlot dataSlot;
			static RenderOptions()
			{
				dataSlot = Thread.AllocateDataSlot();
			}
			public static void SetOptions(RenderOptions options)
			{
				Thread.SetData(dataSlot, options);
			}
			public static RenderOptions GetOptions()
			{
				return Thread.GetData(dataSlot) as RenderOptions;
			}

			public virtual void Dispose()
			{
				SetOptions(null);
			}
		}
		/// <summary>
		/// Id of the DIV left open by OpenDiv, or null. It stays open across the '#' tables that
		/// follow a named header, so they collapse together under it. The next named header or the
		/// Render method closes it before EndRender.
		/// </summary>
		private string openDiv = null;

		public HtmlRenderer()
		{}

		public virtual void Render(DataSet dataSet, XmlWriter writer)
		{
			// Only the outermost Render call installs options, so only that call clears them in
			// the finally block; a nested call keeps the outer mode.
			bool createOptions = false;
			try
			{
				if (RenderOptions.GetOptions()==null)
				{
					createOptions = true;
					RenderOptions.SetOptions(new RenderOptions(RenderMode.DataSet));
				}
	
				BeginRender(dataSet, writer);

				foreach(DataTable dataTable in dataSet.Tables)
				{
					// Tables whose name starts with '#' are subsections and are skipped when their
					// view is empty, unless they are marked Horizontal. For example, an empty
					// "#details" is dropped, while an empty "Summary" still renders with "No data
					// available."
					if (dataTable.TableName==null) continue;
					if (
						dataTable.TableName.StartsWith("#")==false ||
						dataTable.ExtendedProperties.Contains("Horizontal")==true ||
						dataTable.DefaultView.Count>0)
					{
						RenderHeader(dataTable, writer);
						RenderBody(dataTable, writer);
						RenderFooter(dataTable, writer);
					}
				}

				// The DIV opened by the last named header is still open, and EndRender closes the
				// outer elements from BeginRender, so the DIV must be ended first to keep the
				// nesting right.
				CloseDiv(writer);
				EndRender(dataSet, writer);
			}
			finally
			{
				if (createOptions==true)
				{
					RenderOptions.SetOptions(null);
				}
			}
		}

		/// <summary>
		/// With renderNamedSection set, renders the table together with the subsection tables that
		/// follow it. The table must belong to a DataSet, because its DataSet is read.
		/// </summary>
		public virtual void Render(DataTable dataTable, XmlWriter writer, bool renderNamedSection)
		{
			if (renderNamedSection==false)
			{
				this.Render(dataTable, writer);
				return;
			}

			DataSet dataSet = dataTable.DataSet;
			ArrayList tables = new ArrayList();
			tables.Add(dataTable);
			// Collects the following tables until the first one with a non-empty name that does
			// not start with '#'; tables with a null or empty name are included. For tables [A,
			// #a1, #a2, B] and A, this yields A, #a1, #a2.
			for(int i = dataSet.Tables.IndexOf(dataTable)+1; i<dataSet.Tables.Count; i++)
			{
				DataTable curTable = dataSet.Tables[i];
				if (curTable.TableName!=null && curTable.TableName.Length>0 && curTable.TableName.StartsWith("#")==false) break;
				tables.Add(curTable);
			}
			this.Render((DataTable[])tables.ToArray(typeof(DataTable)), writer);
		}

		public virtual void Render(DataTable dataTable, XmlWriter writer)
		{
			bool createOptions = false;
			try
			{
				if (RenderOptions.GetOptions()==null)
				{
					createOptions = true;
					RenderOptions.SetOptions(new RenderOptions(RenderMode.DataTable));
				}
	
				// The new set only supplies the page title; the table is not added to it. If an
				// outer call already set DataSet mode, EndRender scans this empty set and so shows
				// the current time and user.
				DataSet dataSet = new DataSet();
				if (dataTable.TableName!=null && dataTable.TableName.Length>0) dataSet.DataSetName = dataTable.TableName;
				BeginRender(dataSet, writer);
				if (dataTable.TableName!=null)
				{
					if (
						dataTable.TableName.StartsWith("#")==false ||
						dataTable.ExtendedProperties.Contains("Horizontal")==true ||
						dataTable.DefaultView.Count>0)
					{
						RenderHeader(dataTable, writer);
						RenderBody(dataTable, writer);
						RenderFooter(dataTable, writer);
					}
				}
				CloseDiv(writer);
				EndRender(dataSet, writer);
			}
			finally
			{
				if (createOptions==true)
				{
					RenderOptions.SetOptions(null);
				}
			}
		}

		public virtual void Render(DataTable[] dataTables, XmlWriter writer)
		{
			bool createOptions = false;
			try
			{
				if (RenderOptions.GetOptions()==null)
				{
					createOptions = true;
					RenderOptions.SetOptions(new RenderOptions(RenderMode.MultiDataTable));
				}
	
				// An empty array still yields a valid empty page, titled with the default set name.
				DataSet dataSet = new DataSet();
				// The page title comes from the first table's name.
				if (dataTables.Length>0 && dataTables[0].TableName!=null && dataTables[0].TableName.Length>0) dataSet.DataSetName = dataTables[0].TableName;
				BeginRender(dataSet, writer);
				foreach(DataTable dataTable in dataTables)
				{
					if (dataTable.TableName==null) continue;
					if (
						dataTable.TableName.StartsWith("#")==false ||
						dataTable.ExtendedProperties.Contains("Horizontal")==true ||
						dataTable.DefaultView.Count>0)
					{
						RenderHeader(dataTable, writer);
						RenderBody(dataTable, writer);
						RenderFooter(dataTable, writer);
					}
				}
				CloseDiv(writer);
				EndRender(dataSet, writer);
			}
			finally
			{
				if (createOptions==true)
				{
					RenderOptions.SetOptions(null);
				}
			}
		}

		/// <summary>
		/// EndRender and WriteTD read Mode from this without a null check, so they rely on a Render
		/// overload having set options first.
		/// </summary>
		private RenderOptions ActiveRenderOptions
		{
			get	{ return RenderOptions.GetOptions(); }
		}

		/// <summary>
		/// Leaves HTML, BODY, TABLE, TR and TD open, five elements in all. EndRender closes exactly
		/// these five, so the two methods must stay paired.
		/// </summary>
		protected virtual void BeginRender(DataSet dataSet, XmlWriter writer)
		{
			writer.WriteStartElement("HTML");
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("HEAD");
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("META");
			writer.WriteAttributeString("http-equiv","Content-Type");
			writer.WriteAttributeString("content","text/html; charset=iso-8859-1");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("TITLE");
			writer.WriteString(dataSet.DataSetName);
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("STYLE");
			writer.WriteAttributeString("type","text/css");
			// The CSS is written as an XML comment inside STYLE so the writer does not escape its
			// text. The classes defined here are the ones the header, content and row methods
			// assign.
			writer.WriteComment(@"
.header {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 14px;
	font-weight: bold;
	background-color: #F0F0F0;
	border: 1px solid #D0D0D0;
	margin: 0px;
	padding: 8px;
	text-align: left;
	vertical-align: middle;
}
.footer {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 9px;
	font-weight: normal;
	background-color: #F0F0F0;
	border: 1px solid #D0D0D0;
	margin: 0px;
	padding: 4px;
	text-align: left;
	vertical-align: middle;
}
.content {
	border: 1px solid #D0D0D0;
	padding: 8px;
}
.horizontalContent {
	border: 1px solid #D0D0D0;
	padding: 8px;
}
.headerRow {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 9px;
	font-weight: bold;
	background-color: #FFFFFF;
	margin: 0px;
	padding: 8px;
	text-align: left;
	vertical-align: middle;
}
.row {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 9px;
	font-weight: normal;
	background-color: #FFFFFF;
	margin: 0px;
	padding: 8px;
	text-align: left;
	vertical-align: middle;
}
.altRow {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 9px;
	font-weight: normal;
	background-color: #F5F5F5;
	margin: 0px;
	padding: 8px;
	text-align: left;
	vertical-align: middle;
}
a {
	font-family: Verdana, Arial, Helvetica, sans-serif;
	font-size: 9px;
	color: #000000;
}
a:link {
	text-decoration: underline;
	color: #000000;
}
a:visited {
	text-decoration: underline;
	color: #000000;
}
a:hover {
	text-decoration: underline;
	color: #000000;
}
a:active {
	text-decoration: underline;
	color: #000000;
}
");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("SCRIPT");
			writer.WriteAttributeString("language","JavaScript");
			writer.WriteAttributeString("type","text/JavaScript");
			// zoomTo scrolls to an element by id and shows it. toggle flips a DIV between shown
			// and hidden, and header tables use it on click.
			writer.WriteComment(@"
function zoomTo(objName) {
  var obj = document.getElementById(objName); if (obj) document.body.scrollTop=obj.offsetTop;
  show(objName);
}
function show(objName) {
  var obj = document.getElementById(objName);
  while (obj) {
    obj.style.display='block';
    obj.style.visibility='visible';
    obj = obj.parent;
  }
}
function hide(objName) {
  var obj = document.getElementById(objName); 
  while (obj) {
    obj.style.display='none';
    obj.style.visibility='hidden';
    obj = obj.parent;
  }
}
function toggle(objName) {
  var obj = document.getElementById(objName); 
  if (obj) {
    if (obj.style.visibility=='visible') {
      hide(objName);
    }
    else {
      show(objName);
    }
  }
}
");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			// Ends HEAD before BODY is opened.
			writer.WriteEndElement();
			writer.WriteStartElement("BODY");
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("TABLE");
			writer.WriteAttributeString("width","100%");
			writer.WriteAttributeString("border","0");
			writer.WriteAttributeString("cellpadding","0");
			writer.WriteAttributeString("cellspacing","0");
			writer.WriteStartElement("TR");
			writer.WriteStartElement("TD");
			writer.WriteWhitespace("\r\n");
		}

		protected virtual void EndRender(DataSet dataSet, XmlWriter writer)
		{
			// The footer table with date and user appears only when a whole DataSet was rendered.
			RenderOptions activeRenderOptions = this.ActiveRenderOptions;
			if (activeRenderOptions.Mode == RenderMode.DataSet)
			{
				writer.WriteStartElement("TABLE");
				writer.WriteAttributeString("width","100%");
				writer.WriteAttributeString("border","0");
				writer.WriteAttributeString("cellpadding","0");
				writer.WriteAttributeString("cellspacing","0");
				writer.WriteAttributeString("class","footer");
				writer.WriteWhitespace("\r\n");

				// Extract report information.
				DateTime dateTime = DateTime.Now;
				// By default the footer shows the current time and the current user name, unless a
				// table overrides them.
				string userName = Environment.UserName;
				// When several tables carry ReportUser or ReportDate, the last table wins.
				// ReportDate is a DateTime, or its text once a saved .prr is read back.
				foreach(DataTable dataTable in dataSet.Tables)
				{
					if (dataTable.ExtendedProperties.Contains("ReportUser")==true)
					{
						userName = dataTable.ExtendedProperties["ReportUser"] as string;
					}
					if (dataTable.ExtendedProperties.Contains("ReportDate")==true)
					{
						// Convert.ToDateTime passes a DateTime through and parses its text form
						// with the invariant culture.
						dateTime = Convert.ToDateTime(dataTable.ExtendedProperties["ReportDate"], System.Globalization.CultureInfo.InvariantCulture);
					}
				}

				writer.WriteStartElement("TR");
				writer.WriteStartElement("TD");
				writer.WriteAttributeString("height","24");
				// The date text uses the current culture's default format.
				writer.WriteString(dateTime.ToString() + " by " + userName);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("BR");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
			}
			// The Return to Top link is written in every mode; the end calls that follow close the
			// five elements opened by BeginRender.
			writer.WriteStartElement("A");
			writer.WriteAttributeString("href","javascript:");
			writer.WriteAttributeString("onClick","javascript:document.body.scrollTop=0;");
			writer.WriteString("Return to Top");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("BR");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("BR");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
		}

		/// <summary>
		/// Closes any open DIV first, so at most one DIV is open at a time. The inline
		/// visibility:visible style matters because toggle compares style.visibility with
		/// 'visible', so the first click hides the section.
		/// </summary>
		private void OpenDiv(string divID, XmlWriter writer)
		{
			if (openDiv != null)
			{
				CloseDiv(writer);
			}

			openDiv = divID;
			writer.WriteStartElement("DIV");
			writer.WriteAttributeString("id", openDiv);
			writer.WriteAttributeString("style", "visibility:visible;display:block;");
		}

		/// <summary>
		/// Does nothing when no DIV is open, so callers can call it unconditionally.
		/// </summary>
		private void CloseDiv(XmlWriter writer)
		{
			if (openDiv == null)
			{
				return;
			}

			openDiv = null;
			writer.WriteEndElement();
		}

		/// <summary>
		/// Named tables (non-empty name, no '#') get a clickable header table and a fresh DIV.
		/// Every rendered table then gets a content TABLE that stays open for RenderBody and is
		/// closed by RenderFooter.
		/// </summary>
		protected virtual void RenderHeader(DataTable table, XmlWriter writer)
		{
			string id = table.ExtendedProperties["ID"] as string;
			bool horizontal = table.ExtendedProperties.Contains("Horizontal");

			if (table.TableName!=null && table.TableName.Length>0 && table.TableName.StartsWith("#")==false)
			{
				CloseDiv(writer);

				// A new GUID per header keeps each DIV id unique within the page, so toggle hits
				// only its own section.
				string divName = Guid.NewGuid().ToString();
				writer.WriteStartElement("TABLE");
				writer.WriteAttributeString("width","100%");
				writer.WriteAttributeString("border","0");
				writer.WriteAttributeString("cellpadding","0");
				writer.WriteAttributeString("cellspacing","0");
				writer.WriteAttributeString("class","header");
				writer.WriteAttributeString("onClick","javascript:toggle('" + divName + "');");
				if (id!=null && id.Length>0)
				{
					// This id is what WriteTD's zoomTo links look up, via a table's ID extended
					// property.
					writer.WriteAttributeString("id", id);
				}
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("TR");
				writer.WriteStartElement("TD");
				writer.WriteAttributeString("height","32");
				writer.WriteString(table.TableName);
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				writer.WriteStartElement("BR");
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");

				OpenDiv(divName, writer);
			}

			writer.WriteStartElement("TABLE");
			writer.WriteAttributeString("width","100%");
			writer.WriteAttributeString("border","0");
			writer.WriteAttributeString("cellpadding","0");
			writer.WriteAttributeString("cellspacing","0");
			if (horizontal==true)
			{
				writer.WriteAttributeString("class","horizontalContent");
			}
			else
			{
				writer.WriteAttributeString("class","content");
			}
			writer.WriteWhitespace("\r\n");
		}

		/// <summary>
		/// Ends the content TABLE opened at the end of RenderHeader, so the two must always be
		/// called as a pair.
		/// </summary>
		protected virtual void RenderFooter(DataTable table, XmlWriter writer)
		{
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");
			writer.WriteStartElement("BR");
			writer.WriteEndElement();       
			writer.WriteWhitespace("\r\n");
		}

		/// <summary>
		/// Horizontal tables are transposed: each visible column becomes a row, headed by its
		/// caption as a sort link, followed by that column's value for each row in DefaultView
		/// order.
		/// </summary>
		protected virtual void RenderBody(DataTable table, XmlWriter writer)
		{
			if (table.ExtendedProperties.Contains("Horizontal")==true)
			{
				int headerRowIndex = 0;
				for(int column = 0; column<table.Columns.Count; column++)
				{
					DataColumn dataColumn = table.Columns[column];
					if (dataColumn.ExtendedProperties.Contains("Hidden")) continue;

					writer.WriteStartElement("TR");
					writer.WriteAttributeString("height","12");
					// headerRowIndex counts only visible columns, so stripes stay alternating when
					// columns are hidden. For columns [Name, hidden Id, Time], Name gets altRow
					// and Time gets row.
					if (headerRowIndex%2==0)
					{
						writer.WriteAttributeString("class","altRow");
					}
					else
					{
						writer.WriteAttributeString("class","row");
					}
					writer.WriteStartElement("TD");
					writer.WriteStartElement("A");
					// The sort link carries the URL-encoded table name in t and the column name in
					// c.
					writer.WriteAttributeString("href", "profiler://" + "sort" + "?t=" + HttpUtility.UrlEncode(table.TableName) + "&c=" + HttpUtility.UrlEncode(dataColumn.ColumnName));
					writer.WriteString(Convert.ToString(dataColumn.Caption));
					writer.WriteEndElement();
					writer.WriteEndElement();
					for(int row = 0; row<table.DefaultView.Count; row++)
					{
						DataRow dataRow = table.DefaultView[row].Row;
						object[] data = dataRow.ItemArray;
						// The column index into ItemArray matches table.Columns, so the value
						// lines up with this column.
						object item = data[column];
						WriteTD(table, dataRow, dataColumn, item, writer);		
					}
					writer.WriteEndElement();
					writer.WriteWhitespace("\r\n");

					headerRowIndex++;
				}
				return;
			}
			// Normal layout: one header row of caption sort links, with Hidden columns skipped.
			writer.WriteStartElement("TR");
			writer.WriteAttributeString("height","12");
			writer.WriteAttributeString("class","headerRow");
			foreach(DataColumn dataColumn in table.Columns)
			{
				if (dataColumn.ExtendedProperties.Contains("Hidden")) continue;

				writer.WriteStartElement("TD");
				writer.WriteStartElement("A");
				writer.WriteAttributeString("href", "profiler://" + "sort" + "?t=" + HttpUtility.UrlEncode(table.TableName) + "&c=" + HttpUtility.UrlEncode(dataColumn.ColumnName));
				writer.WriteString(Convert.ToString(dataColumn.Caption));
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.WriteWhitespace("\r\n");

			// For an empty view, a single message cell spans the visible columns; four columns
			// with one hidden give colSpan 3.
			if (table.DefaultView.Count == 0)
			{
				int maxColumns = 0;
				foreach(DataColumn dataColumn in table.Columns)
				{
					if (dataColumn.ExtendedProperties.Contains("Hidden")) continue;
					maxColumns++;
				}
				writer.WriteStartElement("TR");
				writer.WriteAttributeString("height","12");
				writer.WriteAttributeString("class","altRow");
				writer.WriteStartElement("TD");
				writer.WriteAttributeString("colSpan",maxColumns.ToString());
				writer.WriteString("No data available.");
				writer.WriteEndElement();
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				return;
			}

			// Striping starts with altRow for the first data row.
			int rowIndex = 0;
			for(int row = 0; row<table.DefaultView.Count; row++)
			{
				DataRow dataRow = table.DefaultView[row].Row;
				writer.WriteStartElement("TR");
				writer.WriteAttributeString("height","12");
				if (rowIndex%2==0)
				{
					writer.WriteAttributeString("class","altRow");
				}
				else
				{
					writer.WriteAttributeString("class","row");
				}
				object[] data = dataRow.ItemArray;
				for(int column = 0; column < data.Length; column++)
				{
					DataColumn dataColumn = table.Columns[column];
					object item = data[column];

					// Hidden columns are skipped here, so the row writes the same cells as the
					// header row.
					if (dataColumn.ExtendedProperties.Contains("Hidden")) continue;
					WriteTD(table, dataRow, dataColumn, item, writer);		
				}
				writer.WriteEndElement();
				writer.WriteWhitespace("\r\n");
				rowIndex++;
			}
		}

		/// <summary>
		/// Writes one cell. Filter takes precedence over LinkTo, and any link A wraps the formatted
		/// value. hasLink records whether that A must be closed before the TD.
		/// </summary>
		private void WriteTD(DataTable table, DataRow row, DataColumn dataColumn, object column, XmlWriter writer)
		{
			RenderOptions activeRenderOptions = this.ActiveRenderOptions;
			writer.WriteStartElement("TD");

			bool hasLink = false;

			string linkTo = dataColumn.ExtendedProperties["LinkTo"] as string;
			string cellFilter = dataColumn.ExtendedProperties["Filter"] as string;
			if (cellFilter!=null && cellFilter.Length>0)
			{
				string filterType = dataColumn.ExtendedProperties["FilterType"] as string;
				if (filterType==null)
				{
					// A missing FilterType means sql. Types are compared in lowercase, and any
					// unknown type also falls to the sql case.
					filterType = "sql";
				}
				else
				{
					filterType = filterType.ToLower();
				}
				string linkOn = dataColumn.ExtendedProperties["FilterOn"] as string;
				if (linkOn!=null && linkOn.Length>0)
				{
					// FilterOn is resolved against this row and split into parameters. Each key's
					// text is replaced everywhere in the filter by its value in single quotes, by
					// plain substring replacement.
					linkOn = XmlReport.DeriveLinkOn(linkOn, row);
					IDictionary args = XmlReport.SplitParameters(linkOn);
					foreach(DictionaryEntry entry in args)
					{
						cellFilter = cellFilter.Replace(entry.Key.ToString(), "'" + entry.Value.ToString() + "'");
					}
				}
				switch(filterType)
				{
					case "sql":
					default:
						writer.WriteStartElement("A");
						writer.WriteAttributeString("href","profiler://" + "sqlfilter" + "?f=" + HttpUtility.UrlEncode(cellFilter));
						hasLink = true;
						break;
					case "code":
						writer.WriteStartElement("A");
						writer.WriteAttributeString("href","profiler://" + "codefilter" + "?f=" + HttpUtility.UrlEncode(cellFilter));
						hasLink = true;
						break;
				}
			}
			else if (linkTo!=null && linkTo.Length>0)
			{
				writer.WriteStartElement("A");
				string linkOn = dataColumn.ExtendedProperties["LinkOn"] as string;
				// The target combines LinkTo with the resolved LinkOn, for example "Calls" and "x"
				// give "Calls(x)".
				string target;
				if (linkOn!=null && linkOn.Length>0)
				{
					linkOn = XmlReport.DeriveLinkOn(linkOn, row);
					target = linkTo + "(" + linkOn + ")";
				}
				else
				{
					target = linkTo;
				}
				string currentID = null;
				// In DataSet mode, a table whose LinkTarget equals the target is looked up, so
				// that its ID can turn the link into an in-page jump.
				if (activeRenderOptions.Mode == RenderMode.DataSet)
				{
					foreach(DataTable curTable in table.DataSet.Tables)
					{
						string linkTarget = curTable.ExtendedProperties["LinkTarget"] as string;
						if (linkTarget == target)
						{
							currentID = curTable.ExtendedProperties["ID"] as string;
							break;
						}
					}
				}
				if (currentID!=null && currentID.Length>0)
				{
					writer.WriteAttributeString("href","javascript:");
					// Single quotes are escaped because the ID is placed inside a JavaScript
					// string literal.
					writer.WriteAttributeString("onClick","javascript:zoomTo('" + currentID.Replace("'","\\'") + "');");
				}
				else
				{
					string param;
					if (linkOn!=null && linkOn.Length>0)
					{
						// If encoding throws, the p parameter is simply left out of the drilldown
						// URL.
						try
						{
							param = "&p=" + HttpUtility.UrlEncode(linkOn);
						}
						catch
						{
							param = string.Empty;
						}
					}
					else
					{
						param = string.Empty;
					}

					// The drilldown URL passes LinkTo as r, the optional parameters as p and the
					// full target as l.
					writer.WriteAttributeString("href", "profiler://" + "drilldown" + "?r=" + HttpUtility.UrlEncode(linkTo) + param + "&l=" + HttpUtility.UrlEncode(target));
				}

				hasLink = true;
			}

			string customFormat = dataColumn.ExtendedProperties["CustomFormat"] as string;
			Type dataType = dataColumn.DataType;

			object columnValue = column;

			// A braced CustomFormat such as "{P}" goes to ApplyCustomFormat. Any other text, such
			// as "N2", is passed to the value's own ToString(string).
			if (customFormat!=null && customFormat.Length>0)
			{
				if (customFormat.StartsWith("{") && customFormat.EndsWith("}"))
				{
					this.ApplyCustomFormat(columnValue, customFormat, writer);
				}
				else
				{
					writer.WriteString(LateBindToString(columnValue, customFormat));
				}
			}
			else
			{
				writer.WriteString(Convert.ToString(columnValue));
			}

			if (hasLink==true)
			{
				writer.WriteEndElement();
			}
	
			writer.WriteEndElement();
		}

		/// <summary>
		/// Strips the braces and splits at the first ':' into operator and value, so "{TS:s}" gives
		/// "TS" and "s". A format of two characters or fewer, such as "{}", is written as plain
		/// text.
		/// </summary>
		protected virtual void ApplyCustomFormat(object columnValue, string columnFormat, XmlWriter writer)
		{
			if (columnFormat == null || columnFormat.Length <= 2)
			{
				writer.WriteString(Convert.ToString(columnValue));
				return;
			}
			// Trim the bracing characters.
			columnFormat = columnFormat.Substring(1, columnFormat.Length - 2);

			// Separate the formatting operator out.
			string formatOperator;
			string formatValue;
			int splitIndex = columnFormat.IndexOf(':');
			if (splitIndex < 0)
			{
				formatOperator = columnFormat;
				formatValue = string.Empty;
			}
			else
			{
				formatOperator = columnFormat.Substring(0, splitIndex);
				formatValue = columnFormat.Substring(splitIndex + 1);
			}

			string itemValue;
			// Operators match only the listed casings, and SZ only in upper case. Unknown
			// operators are traced and the value is written unformatted.
			switch(formatOperator)
			{
				case "P":
				case "p":
					writer.WriteString(ApplyPercentageFormat(columnValue, formatValue));
					break;
				case "TS":
				case "ts":
					writer.WriteString(ApplyTimeSpanFormat(columnValue, formatValue));
					break;
				case "ITEM":
				case "item":
					itemValue = Convert.ToString(columnValue);
					writer.WriteStartElement("A");
					// The item link carries the cell's text form URL-encoded in i.
					writer.WriteAttributeString("href", "profiler://" + "item" + "?i=" + HttpUtility.UrlEncode(itemValue));
					writer.WriteString(itemValue);
					writer.WriteEndElement();
					break;
				case "SZ":
					writer.WriteString(ApplySizeFormat(columnValue, formatValue));
					break;
				default:
					System.Diagnostics.Trace.WriteLine("Invalid format: " + columnFormat);
					writer.WriteString(Convert.ToString(columnValue));
					break;
			}
		}

		/// <summary>
		/// formatValue names the source and display units. The value is divided by divider and
		/// shown with two decimals: "BMB" turns 3145728 into "3.00 MB", and "KB" turns 2 into
		/// "2,048.00 Bytes". An unknown code divides by 1 and uses the code itself as the caption.
		/// </summary>
		private string ApplySizeFormat(object columnValue, string formatValue)
		{
			if (columnValue==null || Convert.IsDBNull(columnValue)==true) return string.Empty;
			string strValue = columnValue as string;
			if (strValue!=null && strValue.Length==0) return string.Empty;
			
			double divider;
			string caption;

			switch(formatValue)
			{
				case "BMB":
					divider = 1048576;
					caption = "MB";
					break;
				case "KMB":
					divider = 1024;
					caption = "MB";
					break;
				case "MB":
					divider = 1;
					caption = "MB";
					break;
				case "MBK":
					divider = 1.0/1024.0;
					caption = "KB";
					break;
				case "BK":
					divider = 1024;
					caption = "KB";
					break;
				case "K":
					divider = 1;
					caption = "KB";
					break;
				case "MBB":
					divider = 1.0/1048576.0;
					caption = "Bytes";
					break;
				case "KB":
					divider = 1.0/1024.0;
					caption = "Bytes";
					break;
				case "B":
					divider = 1;
					caption = "Bytes";
					break;
				default:
					divider = 1;
					caption = formatValue;
					break;
			}

			double dblValue;
			try
			{
				// Null, DBNull, empty strings and values that cannot convert to double all produce
				// an empty cell.
				dblValue = Convert.ToDouble(columnValue);
			}
			catch
			{
				return string.Empty;
			}
			dblValue /= divider;
			return Math.Round(dblValue, 2).ToString("#,##0.00") + " " + caption;
		}

		/// <summary>
		/// The value is taken as already being a percentage and is not scaled: 12.3456 becomes
		/// "12.35%" and 0.5 becomes "0.50%". formatValue is not used.
		/// </summary>
		private string ApplyPercentageFormat(object columnValue, string formatValue)
		{
			if (columnValue==null || Convert.IsDBNull(columnValue)==true) return string.Empty;
			string strValue = columnValue as string;
			if (strValue!=null && strValue.Length==0) return string.Empty;
			
			double dblValue;
			try
			{
				dblValue = Convert.ToDouble(columnValue);
			}
			catch
			{
				return string.Empty;
			}
			return Math.Round(dblValue, 2).ToString("0.00") + "%";
		}

		/// <summary>
		/// A TimeSpan is used as is. Numbers are read in the unit named by formatValue (d, h, m, s
		/// or ms, case-insensitive), and an empty or unknown unit means milliseconds.
		/// </summary>
		private string ApplyTimeSpanFormat(object columnValue, string formatValue)
		{
			if (columnValue==null || Convert.IsDBNull(columnValue)==true) return string.Empty;
			try
			{
				TimeSpan ts;
				Type t = columnValue.GetType();
				double dblValue;
				if (t == typeof(TimeSpan))
				{
					ts = (TimeSpan)columnValue;
				}
				else
				{
					if (t == typeof(int))
					{
						dblValue = (int)columnValue;
					}
					else if (t == typeof(double))
					{
						dblValue = (double)columnValue;
					}
					else if (t == typeof(long))
					{
						dblValue = (long)columnValue;
					}
					else
					{
						dblValue = Convert.ToDouble(columnValue);
					}
					if (formatValue!=null && formatValue.Length>0)
					{
						switch(formatValue.ToLower())
						{
							case "d":
								ts = TimeSpan.FromDays(dblValue);
								break;
							case "h":
								ts = TimeSpan.FromHours(dblValue);
								break;
							case "m":
								ts = TimeSpan.FromMinutes(dblValue);
								break;
							case "s":
								ts = TimeSpan.FromSeconds(dblValue);
								break;
							case "ms":
							default:
								ts = TimeSpan.FromMilliseconds(dblValue);
								break;
						}
					}
					else
					{
						ts = TimeSpan.FromMilliseconds(dblValue);
					}
				}
				// Only non-zero parts are appended, so 90061001 ms gives "1d1h1m1s1ms" and a zero
				// or negative span gives an empty string.
				StringBuilder formattedTime = new StringBuilder();
				if (ts.Days > 0)
				{
					formattedTime.AppendFormat("{0}d", ts.Days);
				}
				if (ts.Hours > 0)
				{
					formattedTime.AppendFormat("{0}h", ts.Hours);
				}
				if (ts.Minutes > 0)
				{
					formattedTime.AppendFormat("{0}m", ts.Minutes);
				}
				if (ts.Seconds > 0)
				{
					formattedTime.AppendFormat("{0}s", ts.Seconds);
				}
				if (ts.Milliseconds > 0)
				{
					formattedTime.AppendFormat("{0}ms", ts.Milliseconds);
				}
				return formattedTime.ToString();
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Uses reflection to find a public ToString(string) on the runtime type, so for example a
		/// double formatted with "N2" gets grouping and two decimals. If there is no such method or
		/// it throws, plain ToString() is used; null gives an empty string.
		/// </summary>
		private string LateBindToString(object o, string format)
		{
			if (o==null) return string.Empty;
			if (format==null || format.Length==0)
			{
				return o.ToString();
			}
			try
			{
				System.Reflection.MethodInfo mi = o.GetType().GetMethod("ToString", new System.Type[] { typeof(string) });
				if (mi != null)
				{
					return Convert.ToString(mi.Invoke(o, new object[] { format }));
				}
				else
				{
					return o.ToString();
				}
			}
			catch
			{
				return o.ToString();
			}
		}
	}
	#endregion
}
