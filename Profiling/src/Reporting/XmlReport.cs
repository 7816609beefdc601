/*
 * Builds a report from one XML report definition node, reading its queries, result sets, columns
 * and drill-down links. Any C# post-processor scripts are compiled into an in-memory assembly, and
 * linked reports are built recursively. At run time it picks a database connection and runs
 * everything in one read-committed transaction while holding a lock on that connection: global and
 * local pre-queries first, then each result set's query, column mapping, type coercion and
 * optional post-processor, then local post-queries, and global post-queries last. In batch mode,
 * rows whose columns link to drill-down reports queue those reports with parameters taken from the
 * row, and the same transaction keeps running them in queue order. Placeholders written as %name%
 * are filled from row values or from properties whose keys start with "@", with escaping that
 * SplitParameters can parse back.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using Brareza.Profiling;

namespace Brareza.Profiling.Reporting
{
	/// <summary>
	/// Implements a report that gets its behaviors from an XML report definition.
	/// </summary>
	[Report(Hidden=true)]
	public class XmlReport : Report
	{
		/// <summary></summary>
		public XmlReport( XmlDocument document, XmlNode node )
		{
			// LoadReport must run first, because both CompilePostProcessors and the link loop
			// below read the parsed data. A missing required attribute throws here, outside the
			// compile try block, so it is not wrapped.
			this.data = LoadReport( document, node );

			try
			{
				// On a compile error, the inner exception's message holds the compiler errors
				// followed by the numbered generated source.
				CompilePostProcessors();
			}
			catch ( Exception e )
			{
				throw new Exception( "Failed to compile post processor code.", e );
			}

			// The table is null only for the first constructor on this thread. Nested constructors
			// started by the link loop see it non-null, so only the outermost one creates the
			// table and later clears it.
			bool outermost = reportsUnderConstruction == null;
			if ( outermost )
			{
				reportsUnderConstruction = new Hashtable();
			}

			try
			{
				// The node is registered before its links are followed, so a link that leads back
				// to it through any chain finds this partly built instance. Entries stay until the
				// outermost constructor finishes, so a report reached through two different links
				// is shared.
				reportsUnderConstruction[ node ] = this;

				// LinkedReports holds every non-empty linkTo value gathered from the columns and
				// may repeat a path; a repeat just stores the same entry again.
				foreach ( string path in data.LinkedReports )
				{
					try
					{
						// The path is HTML-encoded before going into the XPath literal, so a path
						// holding an apostrophe becomes &#39; and matches nothing rather than breaking
						// the expression; such a link is then silently left out.
						XmlNode n = node.SelectSingleNode( "../Report[@path='" + HttpUtility.HtmlEncode( path ) + "']" );
						if ( n != null )
						{
							// Each linked report is built recursively and loads its own links in turn;
							// a report already being built in this chain is reused instead of built again.
							XmlReport r = reportsUnderConstruction[ n ] as XmlReport;
							if ( r == null )
							{
								r = new XmlReport( document, n );
							}
							// The key is the linkTo string exactly as written, which is the key
							// PostProcessQuery uses for its lookup.
							drillDownReports[ path ] = r;
						}
					}
					catch
					{
						// Any failure while building a linked report, including its own compile
						// error, is swallowed here and leaves that path out of drillDownReports.
						Trace.WriteLine( "Failed to load drill-down report: " + path );
					}
				}
			}
			finally
			{
				// This runs even when construction throws, so a failed build never leaves a stale
				// table behind for the next report built on the same thread.
				if ( outermost )
				{
					reportsUnderConstruction = null;
				}
			}
		}

		/// <summary>
		/// Each thread gets its own table and starts with null, so constructions running at the
		/// same time on different threads never see each other's reports.
		/// </summary>
		[ThreadStatic]
		private static Hashtable reportsUnderConstruction;

		/// <summary>
		/// Wraps each non-empty script in its own generated static method inside one generated
		/// class. The class is compiled with the C# CodeDom provider to a temporary DLL, which is
		/// loaded from bytes and then deleted. The resulting MethodInfo is stored per result set in
		/// postProcessors.
		/// </summary>
		private void CompilePostProcessors()
		{
			// don't bother generating IL if there are no post-process
			// scripts that need to be compiled

			bool hasPostProcessor = false;

			foreach ( XmlReportDataResultSet resultSet in data.ResultSets )
			{
				if ( resultSet.PostProcessor != null && resultSet.PostProcessor.Length > 0 )
				{
					hasPostProcessor = true;
					break;
				}
			}

			if ( !hasPostProcessor )
			{
				return;
			}

			// gather up all the post processor usings and refs

			Hashtable usings = new Hashtable();

			// Keys are the references handed to the compiler; a table is used so that a reference
			// named by several scripts is passed once. Values are not read.
			Hashtable rels = new Hashtable();
			rels[ "mscorlib.dll" ] = "mscorlib.dll";
			rels[ "System.dll" ] = "System.dll";
			rels[ "System.Web.dll" ] = "System.Web.dll";
			rels[ "System.Data.dll" ] = "System.Data.dll";
			rels[ "System.Management.dll" ] = "System.Management.dll";
			rels[ "System.Xml.dll" ] = "System.Xml.dll";
			// The program's own assemblies are taken from the program's folder, not the current one.
			rels[ System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Brareza.Profiling.dll" ) ] = "Brareza.Profiling.dll";
			rels[ System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Brareza.Diagnostics.dll" ) ] = "Brareza.Diagnostics.dll";

			// First pass: collects the header of each script. The header is the leading run of
			// "using X" lines, "// ref: X" lines and blank lines, and the first other non-empty
			// line ends it.
			foreach ( XmlReportDataResultSet resultSet in data.ResultSets )
			{
				if ( resultSet.PostProcessor != null && resultSet.PostProcessor.Length > 0 )
				{
					StringReader strReader = new StringReader( resultSet.PostProcessor );
					string line;

					while ( ( line = strReader.ReadLine() ) != null )
					{
						// TrimStart with an empty character array removes leading white space, so
						// indented header lines are still recognised.
						line = line.TrimStart( new char[ 0 ] );

						if ( line.StartsWith( "using " ) )
						{
							// Everything after "using " is kept, including the script's own
							// semicolon. For example "using System.Net;" is stored as
							// "System.Net;". That is why the line written out later adds no
							// semicolon.
							string ns = line.Substring( 6 );
							usings[ ns ] = ns;
						}
						else if ( line.StartsWith( "// ref: " ) )
						{
							// The rest of a "// ref: " line becomes an extra compiler reference.
							// It can be an assembly name or a path.
							string reference = line.Substring( 8 );
							rels[ reference ] = reference;
						}
						else if ( line.Length > 0 )
						{
							break;
						}
					}
				}
			}

			// generate C# code

			StringWriter codeWriter = new StringWriter();

			// These directives are always present, so scripts can use the common System types
			// without their own using lines.
			codeWriter.WriteLine( @"using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Collections;
using System.Threading;
using System.Text.RegularExpressions;" );

			foreach ( DictionaryEntry usingEntry in usings )
			{
				codeWriter.WriteLine( "using " + ( string )usingEntry.Key );
			}

			// The "N" format gives 32 hex digits with no hyphens, which keeps each name a valid
			// identifier. It also stays distinct from the names in every other assembly this
			// report type loads into the same AppDomain.
			string postProcessorNamespace = "PostProcessorNS_" + Guid.NewGuid().ToString( "N" );
			string postProcessorClass = "PostProcessorClass_" + Guid.NewGuid().ToString( "N" );

			codeWriter.WriteLine( "namespace " + postProcessorNamespace );
			codeWriter.WriteLine( "{" );
			codeWriter.WriteLine( "public class " + postProcessorClass );
			codeWriter.WriteLine( "{" );

			Hashtable postProcessors = new Hashtable();

			foreach ( XmlReportDataResultSet resultSet in data.ResultSets )
			{
				if ( resultSet.PostProcessor != null && resultSet.PostProcessor.Length > 0 )
				{
					bool curly = false;
					// The method name is remembered per result set object so that it can be
					// matched to its MethodInfo once the assembly is loaded.
					string postProcessorMethod = "PostProcessor_" + Guid.NewGuid().ToString( "N" );
					postProcessors[ resultSet ] = postProcessorMethod;

					// This signature must match the three arguments passed by Invoke in
					// PostProcessQuery: the writer's DataTable, the connection and the
					// transaction.
					codeWriter.WriteLine( "public static void " + postProcessorMethod + " (DataTable results, IDbConnection connection, IDbTransaction transaction)" );
					codeWriter.WriteLine( "{" );

					StringReader strReader = new StringReader( resultSet.PostProcessor );
					bool scanningUsings = true;
					string line;

					while ( ( line = strReader.ReadLine() ) != null )
					{
						// The second pass skips the same header lines, so using and ref lines
						// never end up inside a method body.
						if ( scanningUsings )
						{
							string trimmedLine = line.TrimStart( new char[ 0 ] );

							if ( trimmedLine.StartsWith( "using " ) ||
								trimmedLine.StartsWith( "// ref: " ) ||
								trimmedLine.Length == 0 )
							{
								continue;
							}
						}

						// Once the first body line is reached, later blank lines and lines
						// starting with "using " are copied verbatim.
						scanningUsings = false;

						// force a closing curly bracket if the post-process
						// script after the using and refs cheats and includes
						// public members ...

						string trimmedLine2 = line.TrimStart( new char[ 0 ] );

						// Only the first body line that starts with an access modifier or "static"
						// closes the generated method. Statements before it stay in the method,
						// and everything from it on becomes class members. If the script starts
						// directly with "static void Helper()", the generated method has an empty
						// body.
						if ( !curly && ( trimmedLine2.StartsWith( "public" ) ||
							trimmedLine2.StartsWith( "private" ) ||
							trimmedLine2.StartsWith( "internal" ) ||
							trimmedLine2.StartsWith( "protected" ) ||
							trimmedLine2.StartsWith( "static" ) ) )
						{
							// close the method we opened a little while ago ...

							codeWriter.WriteLine( "}" );

							// ... and keep track so we don't confuse the compiler
							// by closing the class twice ...

							curly = true;
						}

						codeWriter.WriteLine( line );
					}

					// if the user added their own closing bracket make sure we
					// know about it and don't add one ...

					if ( !curly )
					{
						// No member declaration was seen, so the whole script was the method body
						// and the method is closed here.
						codeWriter.WriteLine( "}" );
					}
				}
			}

			// These close the generated class and then its namespace.
			codeWriter.WriteLine( "}" );
			codeWriter.WriteLine( "}" );
			
			// generate assembly

			string assemblyName = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "PostProcessorAssembly_" + Guid.NewGuid().ToString( "N" ) + ".dll" );

			CodeDomProvider compiler = new Microsoft.CSharp.CSharpCodeProvider();
			// References are the keys gathered above. The false argument asks for no debug
			// information.
			CompilerParameters param = new CompilerParameters( new ArrayList( rels.Keys ).ToArray( typeof( string ) ) as string[], assemblyName, false );
			CompilerResults results = compiler.CompileAssemblyFromSource( param, new string[] { codeWriter.ToString() } );

			if ( results.Errors.HasErrors )
			{
				StringWriter errors = new StringWriter();
				
				foreach ( CompilerError error in results.Errors )
				{
					errors.WriteLine( error.ToString() );
				}

				errors.WriteLine( "--" );

				StringReader strReader = new StringReader( codeWriter.ToString() );
				string line;
				int lineNumber = 1;
				while ( ( line = strReader.ReadLine() ) != null )
				{
					errors.Write( lineNumber++.ToString( "0000" ) );
					errors.Write( " : " );
					errors.WriteLine( line );
				}

				throw new Exception( errors.ToString() );
			}

			Assembly compiledAssembly;

			try
			{
				// load the DLL as a byte array and THEN clean up the file

				byte [] dllBytes;

				// The buffer is sized to the file length. Read may return fewer bytes than
				// requested, so the loop keeps reading until Read returns 0.
				using ( FileStream dllStream = new FileStream( results.PathToAssembly, FileMode.Open, FileAccess.Read, FileShare.None ) )
				{
					dllBytes = new byte[ dllStream.Length ];
					int bytesRead = 0;
					int block;

					while ( ( block = dllStream.Read( dllBytes, bytesRead, dllBytes.Length - bytesRead ) ) > 0 )
					{
						bytesRead += block;
					}
				}

				// Loading from a byte array means the loaded assembly does not depend on the file,
				// so the finally block can delete it. It is deleted even when reading or loading
				// throws.
				compiledAssembly = Assembly.Load( dllBytes );
			}
			finally
			{
				File.Delete( results.PathToAssembly );
			}

			if ( compiledAssembly == null )
			{
				throw new Exception( "Bad or missing compiler output." );
			}

			// The lookup needs the namespace-qualified name of the single generated class.
			Type postProcessorType = compiledAssembly.GetType( postProcessorNamespace + "." + postProcessorClass );

			// wire up the post-processors to the methods we compiled

			foreach ( DictionaryEntry ent in postProcessors )
			{
				XmlReportDataResultSet resultSet = ent.Key as XmlReportDataResultSet;
				string postProcessorMethod = ent.Value as string;

				// GetMethod by name finds the public static method generated for this result set.
				MethodInfo post = postProcessorType.GetMethod( postProcessorMethod );
				if ( post == null )
				{
					throw new Exception( "Missing post-processor: " + postProcessorMethod );
				}

				// Keys are the same result set instances held in data.ResultSets, which is what
				// PostProcessQuery looks up by.
				this.postProcessors[ resultSet ] = post;
			}
		}

		/// <summary></summary>
		protected virtual XmlReportData LoadReport( XmlDocument document, XmlNode node )
		{
			// Only path is required. GetStringAttribute treats an empty attribute as missing, so
			// path="" also throws.
			string path = GetStringAttribute( node, "path", null, true );
			string description = GetStringAttribute( node, "description", String.Empty, false );
			bool hidden = GetBooleanAttribute( node, "hidden", false, false );
			string identifier = GetStringAttribute( node, "connection", null, false );

			string name;

			// The name is the text after the last backslash. For example, a path of Disk\Usage
			// gives the name Usage, and a path with no backslash is its own name.
			int index = path.LastIndexOf( '\\' );
			if ( index < 0 )
			{
				name = path;
			}
			else
			{
				name = path.Substring( index + 1 );
			}

			string[] preQueries = GetStringArrayNode( node, "PreQueries", "PreQuery" );
			string[] postQueries = GetStringArrayNode( node, "PostQueries", "PostQuery" );

			string[] globalPreQueries;
			string[] globalPostQueries;

			// Global pre- and post-queries come from a Reports element two levels up, so every
			// report below that ancestor sees the same global lists. Without such an element both
			// lists are empty.
			XmlNode r = node.SelectSingleNode( "../../Reports" );
			if ( r != null )
			{
				globalPreQueries = GetStringArrayNode( r, "PreQueries", "PreQuery" );
				globalPostQueries = GetStringArrayNode( r, "PostQueries", "PostQuery" );
			}
			else
			{
				globalPreQueries = new string[ 0 ];
				globalPostQueries = new string[ 0 ];
			}

			ArrayList links = new ArrayList();

			XmlNodeList resultSetsNodeList = node.SelectNodes( "./ResultSet" );
			XmlReportDataResultSet[] resultSets = new XmlReportDataResultSet[ resultSetsNodeList.Count ];

			if ( resultSetsNodeList != null && resultSetsNodeList.Count > 0 )
			{
				int resultSetIndex = 0;

				foreach ( XmlNode resultSetsNode in resultSetsNodeList )
				{
					// A missing Query element gives an empty query, which RunReport treats as "no
					// query". A missing PostProcessor element gives null, which means no script.
					string resultSetName = GetStringAttribute( resultSetsNode, "name", String.Empty, false );
					string query = GetStringNode( resultSetsNode, "Query", String.Empty, false );
					string postProcessor = GetStringNode( resultSetsNode, "PostProcessor", null, false );
					bool horizontal = GetBooleanAttribute( resultSetsNode, "horizontal", false, false );

					IDictionary customProperties = new Hashtable();
					XmlNodeList customPropertyNodes = resultSetsNode.SelectNodes( "./CustomProperty" );

					// Each custom property needs a name. A repeated name keeps the last value.
					foreach ( XmlNode customPropertyNode in customPropertyNodes )
					{
						string customPropertyName = GetStringAttribute( customPropertyNode, "name", null, true );
						string customPropertyValue = customPropertyNode.InnerText;

						customProperties[ customPropertyName ] = customPropertyValue;
					}

					string defaultSortColumn;
					DefaultSortOrder defaultSortOrder;
					XmlReportDataColumn[] columns;

					// A missing Columns element leaves columns null, which PostProcessQuery treats
					// as "pass every query column through". A Columns element with no Column
					// children gives an empty array and so a result set with no output columns.
					XmlNode columnsNode = resultSetsNode.SelectSingleNode( "./Columns" );
					if ( columnsNode != null )
					{
						defaultSortColumn = GetStringAttribute( columnsNode, "defaultSortColumn", null, false );
						string defaultSortOrderStr = GetStringAttribute( columnsNode, "defaultSortOrder", "ASC", false );

						// The comparison ignores case. A missing or empty attribute means
						// ascending, and any value other than asc or desc gives None.
						switch ( defaultSortOrderStr.ToLower() )
						{
							case "asc":
							{
								defaultSortOrder = DefaultSortOrder.Asc;
								break;
							}
							case "desc":
							{
								defaultSortOrder = DefaultSortOrder.Desc;
								break;
							}
							default:
							{
								defaultSortOrder = DefaultSortOrder.None;
								break;
							}
						}

						XmlNodeList columnNodeList = columnsNode.SelectNodes( "./Column" );
						if ( columnNodeList != null )
						{
							int columnIndex = 0;
							columns = new XmlReportDataColumn[ columnNodeList.Count ];

							foreach ( XmlNode columnNode in columnNodeList )
							{
								string columnName = GetStringAttribute( columnNode, "name", null, true );
								string columnFormat = GetStringAttribute( columnNode, "format", null, false );
								string columnLinkTo = GetStringAttribute( columnNode, "linkTo", null, false );
								string columnLinkOn = GetStringAttribute( columnNode, "linkOn", null, false );
								string columnSource = GetStringAttribute( columnNode, "source", null, false );
								string columnType = GetStringAttribute( columnNode, "type", null, false );
								bool columnHidden = GetBooleanAttribute( columnNode, "hidden", false, false );
								string columnExpression;

								// A column with a source never has an expression; the expression
								// attribute is read only when source is absent.
								if ( columnSource == null )
								{
									columnExpression = GetStringAttribute( columnNode, "expression", null, false );
								}
								else
								{
									columnExpression = null;
								}

								// Every link target is recorded so the constructor can build the
								// linked report ahead of time.
								if ( columnLinkTo != null && columnLinkTo.Length > 0 )
								{
									links.Add( columnLinkTo );
								}

								IDictionary columnCustomProperties = new Hashtable();
								XmlNodeList columnCustomPropertyNodes = columnNode.SelectNodes( "./CustomProperty" );

								foreach ( XmlNode columnCustomPropertyNode in columnCustomPropertyNodes )
								{
									string customPropertyName = GetStringAttribute( columnCustomPropertyNode, "name", null, true );
									string customPropertyValue = columnCustomPropertyNode.InnerText;

									columnCustomProperties[ customPropertyName ] = customPropertyValue;
								}

								columns[ columnIndex++ ] = new XmlReportDataColumn( columnName, columnFormat, columnLinkTo, columnLinkOn, columnSource, columnExpression, columnType, columnHidden, columnCustomProperties );
							}
						}
						else
						{
							columns = new XmlReportDataColumn[ 0 ];
						}
					}
					else
					{
						defaultSortColumn = null;
						defaultSortOrder = DefaultSortOrder.None;
						columns = null;
					}

					resultSets[ resultSetIndex++ ] = new XmlReportDataResultSet( resultSetName, query, columns, defaultSortColumn, defaultSortOrder, horizontal, postProcessor, customProperties );
				}
			}

			string [] linkedReports = links.ToArray( typeof( string ) ) as string[];

			return new XmlReportData( path, name, description, hidden, preQueries, postQueries, globalPreQueries, globalPostQueries, identifier, resultSets, linkedReports );
		}

		/// <summary>
		/// Returns the inner text of each element child in document order. A missing collection
		/// element, or one with no matching children, gives an empty array rather than null.
		/// </summary>
		private string[] GetStringArrayNode( XmlNode node, string collectionName, string elementName )
		{
			XmlNode colNode = node.SelectSingleNode( "./" + collectionName );
			if ( colNode == null )
			{
				return new string[ 0 ];
			}

			XmlNodeList elseNodes = colNode.SelectNodes( "./" + elementName );
			if ( elseNodes == null || elseNodes.Count == 0 )
			{
				return new string[ 0 ];
			}

			string[] arr = new string[ elseNodes.Count ];
			for ( int i = 0; i < arr.Length; i++ )
			{
				arr[ i ] = elseNodes[ i ].InnerText;
			}

			return arr;
		}

		/// <summary>
		/// Only "true" in any letter case gives true. Any other non-empty value, such as "yes" or
		/// "1", gives false rather than the default. A missing or empty attribute throws when
		/// required and otherwise returns the default.
		/// </summary>
		private bool GetBooleanAttribute( XmlNode node, string attributeName, bool defaultValue, bool required )
		{
			XmlAttribute attr = node.Attributes[ attributeName ];
			try
			{
				if ( attr != null && attr.Value.Length > 0 )
				{
					return attr.Value.ToLower() == "true";
				}
			}
			catch
			{
			}

			if ( required )
			{
				throw new XmlException( "Expected attribute '" + attributeName + "' on node '" + node.Name + "'." );
			}

			return defaultValue;
		}

		/// <summary>
		/// An empty attribute counts as missing: it throws when required and otherwise returns the
		/// default.
		/// </summary>
		private string GetStringAttribute( XmlNode node, string attributeName, string defaultValue, bool required )
		{
			XmlAttribute attr = node.Attributes[ attributeName ];
			try
			{
				if ( attr != null && attr.Value.Length > 0 )
				{
					return attr.Value;
				}
			}
			catch
			{
			}

			if ( required )
			{
				throw new XmlException( "Expected attribute '" + attributeName + "' on node '" + node.Name + "'." );
			}

			return defaultValue;
		}

		/// <summary>
		/// Unlike the attribute readers, an element that is present but empty returns an empty
		/// string, not the default.
		/// </summary>
		private string GetStringNode( XmlNode node, string elementName, string defaultValue, bool required )
		{
			XmlNode childNode = node.SelectSingleNode( "./" + elementName );
			try
			{
				if ( childNode != null )
				{
					return childNode.InnerText;
				}
			}
			catch
			{
			}

			if ( required )
			{
				throw new XmlException( "Expected element '" + elementName + "' below element '" + node.Name + "'." );
			}

			return defaultValue;
		}

		private XmlReportData data;

		/// <summary></summary>
		public XmlReportData Data
		{
			get
			{
				return this.data;
			}
		}

		/// <summary>
		/// Holds entries only for result sets that have a script. It is filled once by
		/// CompilePostProcessors and is only read after that.
		/// </summary>
		private Hashtable postProcessors = new Hashtable();
		/// <summary></summary>
		public IDictionary DrillDownReports
		{
			get
			{
				return this.drillDownReports;
			}
		}
		private IDictionary drillDownReports = new Hashtable();

		/// <summary></summary>
		protected override void GetMetadata( out string path, out string name, out string description, out bool hidden )
		{
			path = this.data.Path;
			name = this.data.Name;
			description = this.data.Description;
			hidden = this.data.Hidden;
		}

		/// <summary></summary>
		protected virtual string GetStatusMessage( string status )
		{
			if ( status == null )
			{
				return null;
			}

			if ( status == this.Name )
			{
				return status;
			}

			return this.Name + ": " + status;
		}


		/// <summary></summary>
		protected override void NotifyCallback( ReportHandle handle, string status, int percent, ReportProgressCallback callback )
		{
			// All progress, including RunNonQueryBatch's and that of queued drill-down reports,
			// goes through this instance. Status text is therefore always prefixed with the
			// top-level report's name.
			base.NotifyCallback( handle, GetStatusMessage( status ), percent, callback );
		}

		/// <summary>
		/// ';' and '=' are the separators SplitParameters parses, so row values placed into link
		/// strings get them backslash-escaped.
		/// </summary>
		private static readonly char[] LinkOnEscapeChars = new char[] { ';', '=' };

		/// <summary></summary>
		protected override void RunReport( Report.AsyncReportHandle handle, IResultsWriter writer, IDictionary connections, IDictionary properties, ReportProgressCallback callback )
		{
			// get db connection

			IDbConnection connection = null;

			// With no connection identifier, the first IDbConnection in the dictionary's
			// enumeration order is used.
			if ( data.ConnectionIdentifier == null )
			{
				foreach ( DictionaryEntry conn in connections )
				{
					connection = conn.Value as IDbConnection;
					if ( connection != null )
					{
						break;
					}
				}

				if ( connection == null )
				{
					throw new Exception( "Missing database connection." );
				}
			}
			else
			{
				connection = connections[ data.ConnectionIdentifier ] as IDbConnection;
				if ( connection == null )
				{
					throw new Exception( "Missing database connection (" + data.ConnectionIdentifier + ")." );
				}
			}

			// The presence of the key alone turns batch mode on; its value is ignored.
			bool batchMode = properties.Contains( "BatchMode" );

			// These tables last for the whole run, so each distinct global query text runs at most
			// once, however many queued reports list it.
			Hashtable excludedPreQueries = new Hashtable();
			Hashtable excludedPostQueries = new Hashtable();

			// Holds the link targets already run in this run, so a drill-down with the same path
			// and parameters is not run twice.
			Hashtable runningQueries = new Hashtable();

			// The lock makes runs that share this connection object in this process wait for each
			// other. The single transaction spans the top report, its drill-downs and their
			// post-processors.
			lock ( connection )
			{
				IDbTransaction transaction = null;

				try
				{
					transaction = connection.BeginTransaction( IsolationLevel.ReadCommitted );

					ArrayList preQueries = new ArrayList();
					ArrayList globalPreQueries = new ArrayList();
					ArrayList postQueries = new ArrayList();
					ArrayList globalPostQueries = new ArrayList();
					ArrayList resultSets = new ArrayList();

					ArrayList xmlReports = new ArrayList();

					// Each queue entry is the report, its property dictionary and its link target.
					// The top report's target is null, so it is never skipped as a duplicate.
					xmlReports.Add( new object [] { this, properties, null } );

					// Entries are taken from the front, so drill-downs run in the order they were
					// queued, after the report that queued them.
					while ( xmlReports.Count > 0 )
					{
						// globalPostQueries is not cleared here. It keeps growing across queued
						// reports and runs once after the loop.
						preQueries.Clear();
						globalPreQueries.Clear();
						postQueries.Clear();
						resultSets.Clear();

						object [] rep = ( object [] )xmlReports[ 0 ];
						xmlReports.RemoveAt( 0 );

						XmlReport report = ( XmlReport )rep[ 0 ];
						IDictionary reportProperties = ( IDictionary )rep[ 1 ];
						string linkTarget = ( string )rep[ 2 ];

						if ( linkTarget != null )
						{
							if ( runningQueries.Contains( linkTarget ) )
							{
								continue;
							}

							runningQueries[ linkTarget ] = linkTarget;
						}

						PreProcess( report, preQueries, globalPreQueries, postQueries, globalPostQueries, resultSets, excludedPreQueries, excludedPostQueries );

						if ( globalPreQueries.Count > 0 )
						{
							NotifyCallback( handle, "Running global pre-queries...", 0, callback );
							RunNonQueryBatch( handle, connection, transaction, reportProperties, callback, globalPreQueries.ToArray( typeof( string ) ) as string[] );
							NotifyCallback( handle, null, 100, callback );
						}

						if ( preQueries.Count > 0 )
						{
							NotifyCallback( handle, "Running local pre-queries...", 0, callback );
							RunNonQueryBatch( handle, connection, transaction, reportProperties, callback, preQueries.ToArray( typeof( string ) ) as string[] );
							NotifyCallback( handle, null, 100, callback );
						}

						if ( resultSets.Count > 0 )
						{
							int percentComplete = 0;
							int percentTotal = resultSets.Count;
							int resultsSetNum = 0;

							foreach ( XmlReportDataResultSet resultSet in resultSets )
							{
								// With no columns given, only %name% placeholders backed by an
								// "@name" property are replaced in the result set name.
								string name = SubstituteValues( resultSet.Name, -1, null, null, null, reportProperties );

								// The definition's dictionary is copied so that the per-run
								// entries added below never change it.
								IDictionary rsCustomProps = new Hashtable( resultSet.CustomProperties );

								if ( linkTarget != null )
								{
									rsCustomProps[ "LinkTarget" ] = linkTarget;
								}

								if ( resultSet.Horizontal )
								{
									rsCustomProps[ "Horizontal" ] = true;
								}

								rsCustomProps[ "ReportDate" ] = DateTime.Now;
								rsCustomProps[ "ReportUser" ] = Environment.UserName;

								writer.BeginResultSet( name, rsCustomProps );

								IList results = null;
								string[] columnNames;
								Type[] columnTypes;
								// The counter text appears only for reports with several result
								// sets. For example, the second of three gives " (2/3)".
								string rep2 = report.data.ResultSets.Length > 1 ? " (" + ( ++resultsSetNum ) + "/" + report.data.ResultSets.Length + ")" : String.Empty;

								string displayName = name.Length > 0 ? " (" + name + ")" : String.Empty;

								if ( resultSet.Query != null && resultSet.Query.Length > 0 )
								{
									NotifyCallback( handle, "Running" + displayName + "..." + rep2, Report.GetPercent( percentComplete, percentTotal ), callback );
									results = RunQuery( handle, writer, connection, transaction, reportProperties, resultSet.Query, callback, out columnNames, out columnTypes );

									NotifyCallback( handle, "Processing" + displayName + "..." + rep2, Report.GetPercent( percentComplete, percentTotal ), callback );
									PostProcessQuery( connection, transaction, report, handle, writer, results, resultSet, columnNames, columnTypes, reportProperties, callback, xmlReports );
								}
								else
								{
									NotifyCallback( handle, "Processing" + displayName + "..." + rep2, Report.GetPercent( percentComplete, percentTotal ), callback );
									// With no query, the column arrays are empty rather than null,
									// so no rows are written, but the defined columns and any
									// post-processor still run.
									PostProcessQuery( connection, transaction, report, handle, writer, new ArrayList(), resultSet, new string[ 0 ], Type.EmptyTypes, reportProperties, callback, xmlReports );
								}

								writer.EndResultSet();

								percentComplete++;
								NotifyCallback( handle, null, Report.GetPercent( percentComplete, percentTotal ), callback );
							}
						}

						if ( postQueries.Count > 0 )
						{
							NotifyCallback( handle, "Running local post-queries...", 0, callback );
							RunNonQueryBatch( handle, connection, transaction, reportProperties, callback, postQueries.ToArray( typeof( string ) ) as string[] );
							NotifyCallback( handle, null, 100, callback );
						}

						if ( !batchMode )
						{
							// Without batch mode only the top report runs; drill-downs are queued
							// only in batch mode anyway.
							break;
						}
					}

					if ( globalPostQueries.Count > 0 )
					{
						NotifyCallback( handle, "Running global post-queries...", 0, callback );
						// Global post-queries take their parameters from the top-level properties,
						// not from any drill-down's.
						RunNonQueryBatch( handle, connection, transaction, properties, callback, globalPostQueries.ToArray( typeof( string ) ) as string[] );
						NotifyCallback( handle, null, 100, callback );
					}

					transaction.Commit();
					// Clearing the reference stops the finally block from rolling back a committed
					// transaction.
					transaction = null;
				}
				finally
				{
					try
					{
						if ( transaction != null )
						{
							// Any exception before the commit rolls back all queries and
							// post-processor work. A failing rollback is swallowed so the original
							// exception still propagates.
							transaction.Rollback();
						}
					}
					catch
					{
					}
				}
			}
		}

		/// <summary>
		/// Appends the report's own queries and result sets to the per-iteration lists. Global
		/// queries are checked against the run-wide tables by exact text, so only the first
		/// appearance is added.
		/// </summary>
		private void PreProcess( XmlReport report, ArrayList preQueries, ArrayList globalPreQueries, ArrayList postQueries, ArrayList globalPostQueries, ArrayList resultSets, Hashtable excludedPreQueries, Hashtable excludedPostQueries )
		{
			if ( report.data.PreQueries != null && report.data.PreQueries.Length > 0 )
			{
				preQueries.AddRange( report.data.PreQueries );
			}

			if ( report.data.PostQueries != null && report.data.PostQueries.Length > 0 )
			{
				postQueries.AddRange( report.data.PostQueries );
			}

			if ( report.data.ResultSets != null && report.data.ResultSets.Length > 0 )
			{
				resultSets.AddRange( report.data.ResultSets );
			}

			// global stuff may come from multiple report files, so we want to only add
			// the items once. earlier reports take precedence, because the earlier
			// items in the report files have parent relationships

			if ( report.data.GlobalPreQueries != null && report.data.GlobalPreQueries.Length > 0 )
			{
				foreach ( string query in report.data.GlobalPreQueries )
				{
					if ( !excludedPreQueries.Contains( query ) )
					{
						globalPreQueries.Add( query );
						excludedPreQueries[ query ] = query;
					}
				}
			}

			if ( report.data.GlobalPostQueries != null && report.data.GlobalPostQueries.Length > 0 )
			{
				foreach ( string query in report.data.GlobalPostQueries )
				{
					if ( !excludedPostQueries.Contains( query ) )
					{
						globalPostQueries.Add( query );
						excludedPostQueries[ query ] = query;
					}
				}
			}
		}

		/// <summary></summary>
		protected virtual IList RunQuery( Report.AsyncReportHandle handle, IResultsWriter writer, IDbConnection connection, IDbTransaction transaction, IDictionary properties, string query, ReportProgressCallback callback, out string[] columnNames, out Type[] columnTypes )
		{
			ArrayList results = new ArrayList();

			columnNames = null;
			columnTypes = null;

			using ( IDbCommand command = connection.CreateCommand() )
			{
				command.Transaction = transaction;
				command.CommandText = query;
				// IDbCommand's timeout is in seconds.
				command.CommandTimeout = 36000;

				// Only "@" properties that the query text mentions become parameters.
				CreateParameters( command, properties );

				using ( IDataReader reader = command.ExecuteReader() )
				{
					do
					{
						while ( reader.Read() )
						{
							object[] columns = new object[ reader.FieldCount ];
							reader.GetValues( columns );

							if ( columnNames == null )
							{
								DataTable schema = reader.GetSchemaTable();

								columnNames = new string[ columns.Length ];
								columnTypes = new Type[ columns.Length ];

								foreach ( DataRow row in schema.Rows )
								{
									// ColumnOrdinal, ColumnName and DataType are standard columns
									// of the schema table an IDataReader returns.
									int ordinal = Convert.ToInt32( row[ "ColumnOrdinal" ] );
									string name = Convert.ToString( row[ "ColumnName" ] );
									Type type = ( Type )row[ "DataType" ];

									if ( ordinal >= 0 && ordinal < columnNames.Length )
									{
										columnNames[ ordinal ] = name;
										columnTypes[ ordinal ] = type;
									}
								}

								// Ordinals the schema does not cover get names like "c2" and the
								// type string.
								for ( int i = 0; i < columnNames.Length; i++ )
								{
									if ( columnNames[ i ] == null )
									{
										columnNames[ i ] = "c" + i.ToString();
									}

									if ( columnTypes[ i ] == null )
									{
										columnTypes[ i ] = typeof( string );
									}
								}
							}

							// Rows from later result sets with a different width are fitted to the
							// first set's width. With three columns, a five-field row keeps its
							// first three, and a two-field row gets a null third.
							if ( columns.Length != columnNames.Length )
							{
								object[] cols = new object[ columnNames.Length ];
								Array.Copy( columns, 0, cols, 0, Math.Min( cols.Length, columns.Length ) );
								columns = cols;
							}

							results.Add( columns );
						}
					}
					while ( reader.NextResult() );
				}
			}

			return results;
		}

		/// <summary>
		/// Builds the output column layout: a name, type and format for each column, plus a source
		/// index (-1 means none). Plain expressions are handed to the writer, while calculations in
		/// braces are evaluated here. It then converts and writes each row, queues drill-downs in
		/// batch mode, and finally runs the post-processor.
		/// </summary>
		private void PostProcessQuery( IDbConnection connection, IDbTransaction transaction, XmlReport report, Report.AsyncReportHandle handle, IResultsWriter writer, IList results, XmlReportDataResultSet resultSet, string[] columnNames, Type[] columnTypes, IDictionary properties, ReportProgressCallback callback, ArrayList xmlReports )
		{
			bool batchMode = properties.Contains( "BatchMode" );

			string[] names;
			Type[] types;
			string[] formats;
			int[] sourceIndexes;
			string[] expressions;
			string[] calculations;
			IDictionary[] customPropsArray;

			// With no Columns definition, query columns pass through in order with no formats,
			// expressions or properties.
			if ( resultSet.Columns == null )
			{
				if ( columnNames != null )
				{
					names = columnNames;
					types = columnTypes;
					formats = new string[ columnNames.Length ];
					sourceIndexes = new int[ columnNames.Length ];
					for ( int i = 0; i < sourceIndexes.Length; i++ )
					{
						sourceIndexes[ i ] = i;
					}
					expressions = new string[ columnNames.Length ];
					calculations = new string[ columnNames.Length ];
					customPropsArray = new IDictionary[ columnNames.Length ];
				}
				else
				{
					names = new string[ 0 ];
					types = Type.EmptyTypes;
					formats = new string[ 0 ];
					sourceIndexes = new int[ 0 ];
					expressions = new string[ 0 ];
					calculations = new string[ 0 ];
					customPropsArray = new IDictionary[ 0 ];
				}
			}
			else
			{
				names = new string[ resultSet.Columns.Length ];
				sourceIndexes = new int[ resultSet.Columns.Length ];
				formats = new string[ resultSet.Columns.Length ];
				types = new Type[ resultSet.Columns.Length ];
				expressions = new string[ resultSet.Columns.Length ];
				calculations = new string[ resultSet.Columns.Length ];
				customPropsArray = new IDictionary[ resultSet.Columns.Length ];

				// k is the positional cursor. After a column is found by source or by name, the
				// next unmatched column takes the query column just after it. For query columns A,
				// B and C, definitions "B" and then an unnamed one map to B and C.
				int k = 0;

				for ( int i = 0; i < resultSet.Columns.Length; i++ )
				{
					Type type = null;

					int targetIndex = -1;

					string targetName = resultSet.Columns[ i ].Name;
					string targetFormat = resultSet.Columns[ i ].Format;
					string targetExpression = resultSet.Columns[ i ].Expression;
					IDictionary targetCustomProps = null;

					if ( targetExpression != null && targetExpression.Length > 0 )
					{
						// Only a whole expression in braces, such as "{P:Used/Total}", is
						// calculated here. Any other expression is passed on unchanged to the
						// writer.
						if ( targetExpression.StartsWith( "{" ) && targetExpression.EndsWith( "}" ) )
						{
							calculations[ i ] = targetExpression;
							targetExpression = null;
						}
					}

					string sourceName = resultSet.Columns[ i ].Source;

					// A source column that is not found is traced, and the column then falls back
					// to matching by its own name, then by position.
					if ( sourceName != null && columnNames != null )
					{
						int index = Array.IndexOf( columnNames, sourceName );
						if ( index != -1 )
						{
							targetIndex = index;
							k = index + 1;
						}
						else
						{
							Trace.WriteLine( "Missing source column: " + sourceName );
						}
					}

					// Columns with an expression or a calculation take no source value and are
					// named "c" plus their index when unnamed.
					if ( targetExpression != null && targetExpression.Length > 0 || calculations[ i ] != null )
					{
						if ( targetName == null || targetName.Length == 0 )
						{
							targetName = "c" + i.ToString();
						}
					}
					else
					{
						if ( targetIndex == -1 )
						{
							if ( targetName != null && targetName.Length > 0 && columnNames != null )
							{
								int index = Array.IndexOf( columnNames, targetName );
								if ( index != -1 )
								{
									targetIndex = index;
									k = index + 1;
								}
							}
						}

						if ( targetIndex == -1 )
						{
							if ( calculations[ i ] != null )
							{
								type = typeof( string );
							}
							else
							{
								targetIndex = k++;
							}
						}

						// An index beyond the query's columns, or any index when the query has
						// none, becomes -1, so the column's values are null.
						if ( columnNames != null && targetIndex >= 0 && targetIndex < columnNames.Length )
						{
							if ( targetName == null || targetName.Length == 0 )
							{
								targetName = columnNames[ targetIndex ];
							}
						}
						else
						{
							if ( targetName == null || targetName.Length == 0 )
							{
								targetName = "c" + i.ToString();
							}

							targetIndex = -1;
						}
					}

					string typeName = resultSet.Columns[ i ].ColumnType;

					if ( typeName != null )
					{
						Type columnType = null;
						try
						{
							// Type.GetType needs a name it can resolve, such as "System.Int32". An
							// unresolved name is traced and the type falls back to the source
							// column's type, or to string.
							columnType = Type.GetType( typeName );
						}
						catch
						{
							columnType = null;
						}

						if ( columnType == null )
						{
							Trace.WriteLine( "Column type not found: " + typeName );
						}
						else
						{
							type = columnType;
						}
					}

					if ( type == null )
					{
						if ( columnTypes != null && targetIndex >= 0 && targetIndex < columnTypes.Length )
						{
							type = columnTypes[ targetIndex ];
						}
						else
						{
							type = typeof( string );
						}
					}

					string linkTo = resultSet.Columns[ i ].LinkTo;
					if ( linkTo != null && linkTo.Length > 0 )
					{
						if ( targetCustomProps == null )
						{
							targetCustomProps = new Hashtable();
						}

						targetCustomProps[ "LinkTo" ] = linkTo;

						string linkOn = resultSet.Columns[ i ].LinkOn;
						if ( linkOn != null && linkOn.Length > 0 )
						{
							targetCustomProps[ "LinkOn" ] = linkOn;
						}
					}

					bool hidden = resultSet.Columns[ i ].Hidden;
					if ( hidden )
					{
						if ( targetCustomProps == null )
						{
							targetCustomProps = new Hashtable();
						}

						targetCustomProps[ "Hidden" ] = "Hidden";
					}

					// The definition's own custom properties are copied last, so they replace the
					// LinkTo, LinkOn or Hidden entries set above when keys collide.
					IDictionary customProps = resultSet.Columns[ i ].CustomProperties;

					if ( customProps != null && customProps.Count > 0 )
					{
						if ( targetCustomProps == null )
						{
							targetCustomProps = new Hashtable();
						}

						foreach ( DictionaryEntry dent in customProps )
						{
							targetCustomProps[ dent.Key ] = dent.Value;
						}
					}

					names[ i ] = targetName;
					types[ i ] = type;
					formats[ i ] = targetFormat;
					sourceIndexes[ i ] = targetIndex;
					expressions[ i ] = targetExpression;
					customPropsArray[ i ] = targetCustomProps;
				}
			}

			writer.UpdateColumns( names, types, formats, expressions, customPropsArray );

			if ( resultSet.DefaultSortColumn != null )
			{
				// The sort column is matched against output names. None sorts ascending just like
				// Asc.
				int index = Array.IndexOf( names, resultSet.DefaultSortColumn );
				if ( index != -1 )
				{
					writer.SetDefaultOrdering( index, resultSet.DefaultSortOrder != DefaultSortOrder.Desc );
				}
			}

			// Rows are written only when the query produced a schema, which needs at least one
			// row.
			if ( columnNames != null && columnTypes != null )
			{
				for ( int i = 0; i < results.Count; i++ )
				{
					object[] columnsIn = ( object[] )results[ i ];
					object[] columnsOut = new object[ names.Length ];

					for ( int j = 0; j < columnsOut.Length; j++ )
					{
						Type expectedType = types[ j ];

						string expression = calculations[ j ];
						object columnValue;

						if ( expression != null && expression.Length > 0 )
						{
							// Calculations read the raw query row by query column names, not the
							// output columns.
							columnValue = CalculateExpression( expression, columnNames, columnTypes, columnsIn );
						}
						else if ( sourceIndexes[ j ] != -1 )
						{
							columnValue = columnsIn[ sourceIndexes[ j ] ];
						}
						else
						{
							columnValue = null;
						}

						Type actualType = columnValue == null ? null : columnValue.GetType();

						if ( columnValue != null && expectedType != null && actualType != null && actualType != expectedType )
						{
							// Numbers bound for a TimeSpan column are read as milliseconds. For
							// example, an int of 1500 becomes 1.5 seconds. Other conversions use
							// ChangeType, and when that fails the original value is kept. DBNull
							// is never converted.
							if ( expectedType == typeof( TimeSpan ) && actualType == typeof( int ) )
							{
								columnValue = TimeSpan.FromMilliseconds( ( int )columnValue );
							}
							else if ( expectedType == typeof( TimeSpan ) && actualType == typeof( double ) )
							{
								columnValue = TimeSpan.FromMilliseconds( ( double )columnValue );
							}
							else if ( expectedType == typeof( TimeSpan ) && actualType == typeof( long ) )
							{
								columnValue = TimeSpan.FromMilliseconds( ( long )columnValue );
							}
							else if ( !Convert.IsDBNull( columnValue ) )
							{
								try
								{
									columnValue = Convert.ChangeType( columnValue, expectedType );
								}
								catch
								{
								}
							}
						}

						columnsOut[ j ] = columnValue;
					}

					if ( batchMode )
					{
						for ( int j = 0; j < columnsOut.Length; j++ )
						{
							// Only defined columns get custom properties, so resultSet.Columns is
							// non-null whenever this branch indexes it.
							if ( customPropsArray[ j ] != null )
							{
								string linkTo = resultSet.Columns[ j ].LinkTo;
								if ( linkTo != null && linkTo.Length > 0 )
								{
									XmlReport childReport = report.drillDownReports[ linkTo ] as XmlReport;
									if ( childReport != null )
									{
										// The child gets its own copy of the parent's properties,
										// so parameters taken from the row never leak into the
										// parent or into sibling drill-downs.
										IDictionary childProperties = new Hashtable();
										foreach ( DictionaryEntry rentry in properties )
										{
											childProperties[ rentry.Key ] = rentry.Value;
										}

										string linkOn = resultSet.Columns[ j ].LinkOn;
										
										if ( linkOn != null && linkOn.Length > 0 )
										{
											// Row values are escaped for ';' and '=' before
											// parsing. With linkOn "@Host=%Server%" and a Server
											// value of a;b, the text becomes @Host=a\;b and
											// AddLinkOnToReport sets @Host to "a;b".
											linkOn = SubstituteValues( linkOn, -1, names, types, columnsOut, null, '=', ';' );
											AddLinkOnToReport( childProperties, linkOn );
											linkOn = @"(" + linkOn + ")";
										}
										else
										{
											linkOn = String.Empty;
										}

										// The target combines the path with the substituted
										// parameters, for example Disk\Usage(@Host=a\;b). A repeat
										// of the same pair is skipped, and the text is also sent
										// to the writer as LinkTarget.
										xmlReports.Add( new object[] { childReport, childProperties, linkTo + linkOn } );
									}
									else
									{
										Trace.WriteLine( "Missing drill down report: " + linkTo );
									}
								}
							}
						}
					}

					writer.WriteData( columnsOut );
				}
			}

			// PostProcessors can use the connection, and might enter queries (like fetching the schedule to determine the page number)
			// Therefore, this must be done while PostProcessor owns the connection.
			MethodInfo postProcessor = ( MethodInfo )report.postProcessors[ resultSet ];
			if ( postProcessor != null )
			{
				// Scripts receive only a DataSetResultsWriter's DataTable, after every row of this
				// result set has been written. With any other writer the script is skipped with a
				// trace.
				DataSetResultsWriter dsWriter = writer as DataSetResultsWriter;

				if ( dsWriter != null )
				{
					try
					{
						// The target is null because the generated method is static. Exceptions
						// thrown by the script are traced and swallowed, so the run continues.
						postProcessor.Invoke( null, new object [] { dsWriter.DataTable, connection, transaction } );
					}
					catch ( Exception e )
					{
						Trace.WriteLine( "Post-processor failed for: " + resultSet.Name );
						Trace.WriteLine( e.ToString() );
					}
				}
				else
				{
					Trace.WriteLine( "Unable to run post-processor for: " + resultSet.Name );
				}
			}
		}

		/// <summary></summary>
		static public void AddLinkOnToReport( IDictionary properties, string linkOn )
		{
			if ( linkOn == null || linkOn.Length == 0 )
			{
				return;
			}

			IDictionary parsedLinkOn = SplitParameters( linkOn );

			foreach ( DictionaryEntry ent in parsedLinkOn )
			{
				string key = ( string )ent.Key;
				string value = ( string )ent.Value;

				if ( key.StartsWith( "@" ) )
				{
					properties[ key ] = value;
				}
			}
		}

		/// <summary></summary>
		static public string DeriveLinkOn( string linkOn, DataRow dataRow )
		{
			if ( linkOn == null || linkOn.Length == 0 )
			{
				return String.Empty;
			}

			StringBuilder builder = new StringBuilder();
			StringBuilder name = new StringBuilder();
 
			for ( int i = 0; i < linkOn.Length; i++ )
			{
				char c = linkOn[ i ];

				// A '%' in either of the last two positions is copied literally; for example,
				// "100%" stays unchanged.
				if ( c == '%' && i < linkOn.Length - 2 )
				{
					while ( i < linkOn.Length - 1 )
					{
						c = linkOn[ ++i ];
						if ( c == '%' )
						{
							string colName = name.ToString();

							if ( dataRow.Table.Columns.Contains( colName ) )
							{
								object value = dataRow[ colName ];
								string s = Convert.ToString( value );

								Escape( builder, s, LinkOnEscapeChars );
							}
							else
							{
								builder.Append( '%' );
								builder.Append( colName );
								builder.Append( '%' );
							}
							name.Length = 0;
							break;
						}
						name.Append( c );
					}

					// An opening '%' with no closing one is copied back with the collected text.
					// For example, "%abc" stays "%abc".
					if ( name.Length > 0 )
					{
						builder.Append( '%' );
						builder.Append( name );
						name.Length = 0;
					}
				}
				else
				{
					builder.Append( c );
				}
			}

			return builder.ToString();
		}

		/// <summary></summary>
		static public IDictionary SplitParameters( string parameters )
		{
			Hashtable dict = new Hashtable();

			int state = 0;
			int i = 0;

			StringBuilder name = new StringBuilder();
			StringBuilder value = new StringBuilder();

			while ( i < parameters.Length )
			{
				char c = parameters[ i++ ];

				switch ( state )
				{
					case 0: // scanning name
					{
						if ( c == '\\' )
						{
							state = 3; // skip next char
						}
						else if ( c == '=' )
						{
							state = 1;
						}
						else
						{
							name.Append( c );
						}
						break;
					}
					case 1: // scanning value
					{
						if ( c == '\\' )
						{
							state = 2; // skip next char
						}
						else if ( c == ';' )
						{
							dict[ name.ToString() ] = value.ToString();
							name.Length = 0;
							value.Length = 0;
							state = 0;
						}
						else
						{
							value.Append( c );
						}
						break;
					}
					case 2: // skipping value
					{
						value.Append( c );
						state = 1;
						break;
					}
					case 3: // skipping name
					{
						name.Append( c );
						state = 0;
						break;
					}
				}
			}

			// The last pair needs no trailing ';'. A name with no '=' is dropped, and "a=" gives
			// an empty value. With a trailing backslash, the pair is kept only when its value is
			// non-empty.
			if ( state == 1 || state == 2 && value.Length > 0 )
			{
				dict[ name.ToString() ] = value.ToString();
			}

			return dict;
		}

		/// <summary></summary>
		protected virtual object CalculateExpression( string expression, string[] columnNames, Type[] columnTypes, object [] columns )
		{
			if ( expression == null || expression.Length <= 2 )
			{
				return null;
			}

			expression = expression.Substring( 1, expression.Length - 2 );

			if ( expression == "NULL" )
			{
				return String.Empty;
			}

			string expressionName;
			string expressionValue;

			int index = expression.IndexOf( ':' );
			if ( index < 0 )
			{
				expressionName = expression;
				expressionValue = null;
			}
			else
			{
				expressionName = expression.Substring( 0, index );
				expressionValue = expression.Substring( index + 1 );
			}

			switch ( expressionName )
			{
				case "P":
				case "p":
				{
					return CalculatePercentageExpression( expressionValue, columnNames, columnTypes, columns );
				}
				case "sum":
				case "SUM":
				{
					return CalculateSumExpression( expressionValue, columnNames, columnTypes, columns );
				}
			}

			Trace.WriteLine( "Invalid expression: " + expression );

			return null;
		}

		/// <summary>
		/// Adds up every value in the query row as a double, skipping nulls and DBNull. Strings
		/// that are empty or do not start with a digit are skipped, so "-5" is not counted. For a
		/// row of 3, "4", "x" and DBNull, the result is 7.0.
		/// </summary>
		private object CalculateSumExpression( string expressionValue, string[] columnNames, Type[] columnTypes, object[] columns )
		{
			try
			{
				double result = 0;

				foreach ( object column in columns )
				{
					if ( column != null && !Convert.IsDBNull( column ) )
					{
						try
						{
							string str = column as string;

							if ( str != null && str.Length == 0 )
							{
								continue;
							}

							if ( str != null && !Char.IsDigit( str[ 0 ] ) )
							{
								continue;
							}

							result += Convert.ToDouble( column );
						}
						catch
						{
						}
					}
				}

				return result;
			}
			catch
			{
			}

			return "<unknown>";
		}

		/// <summary>
		/// The argument is split on '/' or ','. For example, "Used/Total" with Used 25 and Total
		/// 200 gives 12.5. A zero denominator, a missing column or an inconvertible value such as
		/// DBNull gives null.
		/// </summary>
		private object CalculatePercentageExpression( string expressionValue, string[] columnNames, Type[] columnTypes, object[] columns )
		{
			string[] div = expressionValue.Split( new char[] { '/', ',' } );
			
			if ( div.Length != 2 )
			{
				Trace.WriteLine( "Invalid percentage expression: " + expressionValue );
				return null;
			}

			object numerator;
			if ( !GetColumnValue( div[ 0 ], columnNames, columns, out numerator ) )
			{
				Trace.WriteLine( "Missing numerator: " + expressionValue );
				return null;
			}

			object denominator;
			if ( !GetColumnValue( div[ 1 ], columnNames, columns, out denominator ) )
			{
				Trace.WriteLine( "Missing denominator: " + expressionValue );
				return null;
			}

			double n;

			try
			{
				n = Convert.ToDouble( numerator );
			}
			catch
			{
				Trace.WriteLine( "Invalid numerator: " + expressionValue );
				return null;
			}

			double d;

			try
			{
				d = Convert.ToDouble( denominator );
			}
			catch
			{
				Trace.WriteLine( "Invalid denominator: " + expressionValue );
				return null;
			}

			if (d == 0 )
			{
				return null;
			}

			return ( n / d ) * 100.0;
		}

		private bool GetColumnValue( string name, string[] columnNames, object[] columns, out object value )
		{
			// Matching is exact and case-sensitive, and the first column with that name wins.
			int index = Array.IndexOf<string>( columnNames, name );

			if ( index < 0 )
			{
				value = null;
				return false;
			}

			value = columns[ index ];
			return true;
		}

		/// <summary></summary>
		protected virtual string SubstituteValues( string format, int sourceIndex, string[] columnNames, Type[] columnTypes, object [] columns, IDictionary properties, params char [] escapeChars )
		{
			if ( format == null || format.Length == 0 )
			{
				return String.Empty;
			}

			StringBuilder builder = new StringBuilder();
			StringBuilder name = new StringBuilder();
 
			for ( int i = 0; i < format.Length; i++ )
			{
				char c = format[ i ];

				// The literal rules for a '%' near the end and for an unclosed '%' are the same as
				// in DeriveLinkOn.
				if ( c == '%' && i < format.Length - 2 )
				{
					while ( i < format.Length - 1 )
					{
						c = format[ ++i ];
						if ( c == '%' )
						{
							string colName = name.ToString();

							if ( columnNames != null && columns != null && sourceIndex >= 0 && sourceIndex < columnNames.Length && colName == "0" )
							{
								Escape( builder, Convert.ToString( columns[ sourceIndex ] ), escapeChars );
							}
							else
							{
								object value;
								if ( columnNames != null && columns != null && GetColumnValue( colName, columnNames, columns, out value ) )
								{
									Escape( builder, Convert.ToString( value ), escapeChars );
								}
								else
								{
									string propName = "@" + colName;
									if ( properties != null && properties.Contains( propName ) )
									{
										Escape( builder, Convert.ToString( properties[ propName ] ), escapeChars );
									}
									else
									{
										builder.Append( '%' );
										builder.Append( colName );
										builder.Append( '%' );
									}
								}
							}
							name.Length = 0;
							break;
						}
						name.Append( c );
					}

					if ( name.Length > 0 )
					{
						builder.Append( '%' );
						builder.Append( name );
						name.Length = 0;
					}
				}
				else
				{
					builder.Append( c );
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// With no escape characters the value is appended unchanged. Otherwise backslashes are
		/// doubled and each listed character gets a backslash, so with '=' and ';' the text a\b=c
		/// becomes a\\b\=c, which SplitParameters reads back as a\b=c.
		/// </summary>
		private static void Escape( StringBuilder builder, string s, params char [] escapeChars )
		{
			if ( escapeChars == null || escapeChars.Length == 0 )
			{
				builder.Append( s );
			}
			else
			{
				for ( int i = 0; i < s.Length; i++ )
				{
					char c = s[ i ];

					if ( c == '\\' )
					{
						builder.Append( "\\\\" );
					}
					else if ( Array.IndexOf( escapeChars, c ) >= 0 )
					{
						builder.Append( '\\' );
						builder.Append( c );
					}
					else
					{
						builder.Append( c );
					}
				}
			}
		}

		/// <summary></summary>
		protected virtual void RunNonQueryBatch( Report.AsyncReportHandle handle, IDbConnection connection, IDbTransaction transaction, IDictionary properties, ReportProgressCallback callback, params string[] queryBatch )
		{
			// Runs each query with ExecuteNonQuery inside the caller's transaction. Empty entries
			// are skipped but still count toward progress. An exception propagates, which makes
			// RunReport roll back.
			if ( queryBatch == null || queryBatch.Length == 0 )
			{
				return;
			}

			NotifyCallback( handle, null, 0, callback );

			try
			{
				int percentComplete = 0;
				int percentTotal = queryBatch.Length;

				foreach ( string query in queryBatch )
				{
					if ( query != null && query.Length > 0 )
					{
						using ( IDbCommand command = connection.CreateCommand() )
						{
							command.Transaction = transaction;
							command.CommandText = query;
							command.CommandTimeout = 36000;
							CreateParameters( command, properties );
							command.ExecuteNonQuery();
						}
					}

					percentComplete++;
					NotifyCallback( handle, null, Report.GetPercent( percentComplete, percentTotal ), callback );
				}
			}
			finally
			{
				// 100 percent is reported even when a query throws.
				NotifyCallback( handle, null, 100, callback );
			}
		}

		/// <summary></summary>
		protected virtual void CreateParameters( IDbCommand command, IDictionary properties )
		{
			foreach ( DictionaryEntry entry in properties )
			{
				string name = entry.Key as string;

				// Parameters are added for "@" keys found anywhere in the command text by a plain
				// substring test. Only string values are bound, and non-string values are left
				// out.
				if ( name != null && name.StartsWith( "@" ) && command.CommandText.IndexOf( name ) >= 0 )
				{
					string value = entry.Value as string;

					if ( value != null )
					{
						IDbDataParameter param = command.CreateParameter();
						param.ParameterName = name;
						param.Value = value;
						command.Parameters.Add( param );
					}
				}
			}
		}
	}
}
