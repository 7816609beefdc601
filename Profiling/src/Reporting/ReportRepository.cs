namespace Brareza.Profiling.Reporting
{
	using System;
	using System.Collections;
	using System.Reflection;
	using System.IO;
	using System.Xml;
	
	/// <summary>Manages the organization of reports and report folders.</summary>
	public class ReportRepository
	{
		/// <summary>
		/// Every repository path must start with this segment. GetFolder compares it
		/// case-sensitively, unlike child folder names, so "$" is required exactly.
		/// </summary>
		private const string DefaultRootFolderName = "$";
		private ReportFolder rootFolder;
		
		/// <summary>Initializes the object.</summary>
		public ReportRepository()
		{
			this.rootFolder = new ReportFolder( ReportRepository.DefaultRootFolderName );
		}
		
		/// <summary>Gets the name of the target specified in the path.</summary>
		/// <remarks>
		/// Example:
		///		"$\Folder1\Folder2\Target"
		///	Would result in:
		/// 	"Target"
		/// </remarks>
		/// <param name="path">The path containing the syntax.</param>
		/// <returns>The target name broken out of the path string.</returns>
		protected static string GetTargetNameFromPath( string path )
		{
			if( path.Length == 0 )
				return path;

			// Trailing backslashes are ignored only when finding the separator. The substring is
			// cut from the untrimmed path, so "$\A\B\" yields "B\". A path with no separator is
			// returned whole.
			int chPos = path.TrimEnd(new char[1] { '\\' }).LastIndexOf( "\\" );

			if( chPos == -1 )
				return path;
			else
				return path.Substring( chPos + 1 );
		}
		
		/// <summary>Searches the report repository for a specific report.</summary>
		/// <param name="report">The search criteria.</param>
		/// <returns>The report repository path where the report is located.</returns>
		public virtual string FindReport( IReport report )
		{
			// Results carry a leading backslash, e.g. "\$\Pack\Report", because the first parent
			// path is empty. GetFolder trims it, so the result can be passed back to GetReport.
			// Returns null when no folder holds the report.
			return FindReportRecursive( string.Empty, this.rootFolder, report );
		}
		
		private CaseInsensitiveComparer stringComparer = new CaseInsensitiveComparer();
		
		/// <summary>Recursive function to search for a report.</summary>
		/// <param name="parentPath">The parent path of the current folder.</param>
		/// <param name="folder">The folder to search in.</param>
		/// <param name="report">The search criteria.</param>
		/// <returns>The report repository path where the report is located.</returns>
		private string FindReportRecursive(string parentPath, ReportFolder folder, IReport report )
		{
			// Depth-first pre-order search: the first folder in traversal order whose Reports
			// contains the report wins.
			if( folder.Reports.Contains( report ) )
				return parentPath + @"\" + folder.Name + @"\" + report.Name;

			string path;
			path = parentPath + @"\" + folder.Name;

			foreach( ReportFolder subfolder in folder.Folders ) {
				string sub;
				sub = FindReportRecursive( path, subfolder, report );
				
				if( sub != null )
					return sub;
			}
			
			return null;
		}
		
		/// <summary>Retrieves a report based on a report repository path.</summary>
		/// <returns>The report object.</returns>
		public virtual IReport GetReport( string path )
		{
			ReportFolder folder = GetContainingFolder( path );
			
			if( folder == null )
				return null;
			
			return folder.GetReport( GetTargetNameFromPath(path) );
		}
		
		/// <summary>Retrieves a report folder based on a path.</summary>
		/// <returns>The report folder object.</returns>
		public virtual ReportFolder GetFolder( string path )
		{
			// A single-segment path such as "$" has no containing folder, so this returns null.
			// Use RootFolder for the root. The last segment is matched case-insensitively.
			ReportFolder parent = GetContainingFolder( path );
			
			if( parent == null )
				return null;
			
			string target = GetTargetNameFromPath( path );
			
			foreach( ReportFolder folder in parent.Folders )
				if( stringComparer.Compare( folder.Name, target ) == 0 )
					return folder;
			
			return null;
		}
		
		/// <summary>Walks a path and finds, or optionally creates, a folder.</summary>
		/// <param name="path">The path to walk.</param>
		/// <param name="createPath">Whether to create the path, or return null.</param>
		/// <returns>The containing folder, or null.</returns>
		protected virtual ReportFolder GetFolder( string path, bool createPath )
		{
			if( this.rootFolder == null )
				return null;

			// Leading and trailing backslashes are dropped. An empty path splits into one empty
			// segment, which fails the root check.
			string[] folderNames = path.Trim( new char[] { '\\' } ).Split( new char[] { '\\' } );
			// The root segment is matched with ordinal string inequality. Deeper segments use the
			// case-insensitive comparer.
			ReportFolder folder = this.rootFolder;

			// Check the root folder first.
			if( folderNames[0] != folder.Name )
				return null;
			
			// Check the remaining folders.
			for( int idxFolder = 1; idxFolder < folderNames.Length; idxFolder++ )
			{
				string folderName = folderNames[idxFolder];
				
				// Empty segments from doubled backslashes, e.g. "$\A\\B", are skipped rather than
				// failing the walk.
				if( folderName.Length == 0 )
					continue;
				
				// Search for the folder at this level.
				ReportFolder testFolder = null;
				
				// The first child matching case-insensitively is taken, so names differing only in
				// case are not distinguished.
				foreach( ReportFolder child in folder.Folders )
					if( stringComparer.Compare( child.Name, folderName ) == 0 )
					{
						testFolder = child;
						break;
					}
					
				// No folder! Either create it, or give up.
				if( testFolder == null )
				{
					// Each missing segment is built with the previously created folder, and the
					// last one is returned. Empty segments are skipped here too.
					if( createPath )
					{
						// Walk a new path from here, creating any missing folders.
						for( int idx = idxFolder; idx < folderNames.Length; idx++ )
							if( folderNames[idx].Length > 0 )
								folder = new ReportFolder( folder, folderNames[idx] );
						
						return folder;
					}
					else
						return null;
				}
				
				// Folder exists, continue walking the path.
				folder = testFolder;
			}
			
			return folder;
		}
		
		/// <summary>Walks a path to the target and retrieves the containing folder.</summary>
		/// <param name="path">The path of the containing folder.</param>
		/// <returns>The containing report folder.</returns>
		public virtual ReportFolder GetContainingFolder( string path )
		{
			// Strips the target segment. "$\Pack\Sub\Report" becomes "$\Pack\Sub". A path with no
			// separator has no container, so this returns null.
			path = path.Trim( new char[] { '\\' } );
			int chPos = path.LastIndexOf('\\');

			if( chPos != -1 )
				path = path.Substring(0, chPos);
			else
				return null;

			return GetFolder( path, false );
		}

		/// <summary>Gets the root report folder of the repository.</summary>
		public ReportFolder RootFolder
		{
			get { return this.rootFolder; }
		}
		
		/// <summary>Gets the root report folder name.</summary>
		public string RootFolderName
		{
			get { return DefaultRootFolderName; }
		}
		
		/// <summary>Loads and imports an assembly from file into the report repository.</summary>
		public virtual void ImportAssemblyFile( string assemblyPath )
		{
			// Load failures throw from here and propagate to the caller.
			Assembly assembly = Assembly.LoadFrom( assemblyPath );
			
			if( assembly == null )
				return;
				
			ImportAssembly( assembly );
		}
		
		/// <summary>Imports the specified report assembly.</summary>
		/// <param name="assemblyName">The string name of the assembly.</param>
		public virtual void ImportAssembly( string assemblyName )
		{
			Assembly assembly = Assembly.Load( assemblyName );
			if( assembly == null )
				return;
				
			ImportAssembly( assembly );
		}
		
		/// <summary>Imports the specified report assembly.</summary>
		/// <param name="assembly">The report assembly to import.</param>
		public virtual void ImportAssembly( Assembly assembly )
		{
			// Load the assembly and find the default report pack name.
			string packName = "Unknown";
			
			// Without a ReportPackAttribute, the assembly's reports go under "$\Unknown".
			ReportPackAttribute reportPackAttr = GetReportPackAttribute( assembly );
			
			if( reportPackAttr == null )
				System.Diagnostics.Trace.WriteLine( "Missing ReportPackAttribute on report assembly: " + assembly.FullName );
			else
				packName = reportPackAttr.Name;
			
			
			// Load all the report types.
			Type reportInterface = typeof(IReport);
			// GetTypes throws if any type cannot be loaded. That exception is not caught, so no
			// report from this assembly is imported.
			Type[] types = assembly.GetTypes();
			
			foreach( Type type in types )
			{
				if( reportInterface.IsAssignableFrom( type ) && !type.IsAbstract && !type.IsInterface )
				{
					// Each type imports independently. A constructor or import failure drops only
					// that type, with no trace.
					try
					{
						ImportType( packName, type );
					}
					catch
					{
					}
				}
			}

			// Load all the embedded XML report definitions.
			XmlReportAttribute[] xmlAttributes = GetXmlReportAttributes( assembly );

			if( xmlAttributes != null )
			{
				foreach( XmlReportAttribute xmlAttribute in xmlAttributes )
				{
					try
					{
						// Embedded definitions are looked up by resource name in this assembly.
						// External ones are read from XmlFile as a file path, placed under the
						// pack name.
						if( xmlAttribute.Embedded )
						{
							ImportXml( assembly, xmlAttribute.XmlFile );
						}
						else
						{
							ImportXml( packName, xmlAttribute.XmlFile );
						}
					}
					catch
					{
					}
				}
			}
		}
		
		/// <summary>Imports a compiled report type.</summary>
		/// <param name="packName">The name of the report pack.</param>
		/// <param name="type">The report type definition.</param>
		protected virtual void ImportType( string packName, Type type )
		{
			// Validate report type.
			if( !typeof(IReport).IsAssignableFrom( type ) || type.IsAbstract || type.IsInterface )
				return;
			
			// Get the constructor.
			ConstructorInfo ctor = type.GetConstructor( System.Type.EmptyTypes );
			
			// GetConstructor with EmptyTypes finds only a public parameterless constructor. The
			// missing-constructor trace is suppressed for hidden reports.
			if( ctor == null )
			{
				ReportAttribute reportAttr = GetReportAttribute( type );
				
				if( reportAttr == null || !reportAttr.Hidden )
					System.Diagnostics.Trace.WriteLine( "Missing default constructor on report type: " + type.FullName );
			}
			else
			{
				// Instantiate the report.
				IReport report = (IReport) ctor.Invoke( new object[0] );
				ImportIReport( report, type, packName );
			}
		}
		
		/// <summary>Imports an XML report definition from an external file.</summary>
		/// <param name="basePath">The base path to place the XML report in.</param>
		/// <param name="xmlPath">The path to the XML file.</param>
		public virtual void ImportXml( string basePath, string xmlPath )
		{
			try
			{
				string xmlFragment;
				// Read failures are traced, not thrown. ImportXmlFragment traces its own parse
				// failures.
				using( StreamReader sr = new StreamReader(xmlPath) )
					xmlFragment = sr.ReadToEnd();
					
				ImportXmlFragment( basePath, xmlFragment );
			}
			catch
			{
				System.Diagnostics.Trace.WriteLine( "Unable to read report definition: " + xmlPath );
			}
		}
		
		/// <summary>Imports and parses an XML report definition fragment.</summary>
		/// <param name="basePath">The base path to place the XML report in.</param>
		/// <param name="xmlFragment">The XML fragment to import.</param>
		public virtual void ImportXmlFragment( string basePath, string xmlFragment )
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml( xmlFragment );

				// Only Report elements directly under a root Reports element are imported.
				XmlNodeList elements = doc.SelectNodes( "/Reports/Report" );
				
				foreach( XmlNode element in elements )
				{
					XmlReport report = new XmlReport( doc, element );
					
					// Don't import "hidden" reports.
					if( report.Hidden )
						continue;

					// Calculate the path of the folder containing this report.
					string nestedPath = report.Path;
					// The last segment is the report name and the rest is its folder.
					// "Sub\Detail\Rpt" gives "Sub\Detail". "Rpt" or "\Rpt" gives empty, placing
					// the report in the base folder.
					int lastSlash = nestedPath.LastIndexOf('\\');
					
					if (lastSlash <= 0)
						nestedPath = string.Empty;
					else
						nestedPath = nestedPath.Substring( 0, lastSlash );
					
					// Basepath "Core" with nestedPath "Sub" gives "$\Core\Sub". An empty
					// nestedPath leaves a trailing backslash, which GetFolder trims.
					string fullPath = this.RootFolderName + @"\" + basePath + @"\" + nestedPath;

					// Retrieve the containing folder container for this report.
					ReportFolder folder = GetFolder( fullPath, true );
					
					// Stick the report inside the appropriate folder.
					if( folder != null )
						folder.Reports.Add( report );
					else
						System.Diagnostics.Trace.WriteLine( "Unable to locate folder for XML report: " + nestedPath );
				}
			}
			catch( XmlException e )
			{
				// Reports added before the failing element stay in the repository.
				System.Diagnostics.Trace.WriteLine( "Failed to import XML fragment. Invalid report definition: " + e.Message );
			}
			catch( Exception e )
			{
				System.Diagnostics.Trace.WriteLine( e.ToString() );
				System.Diagnostics.Trace.WriteLine( "Failed to import XML fragment. Invalid report definition." );
			}
		}
		
		/// <summary>Imports an embedded XML report definition from an assembly.</summary>
		/// <param name="assembly">The assembly containing the report definition.</param>
		/// <param name="xmlPath">The name of the XML report definition resource.</param>
		public virtual void ImportXml( Assembly assembly, string xmlPath )
		{
			if( assembly == null || xmlPath == null || xmlPath.Length == 0 )
				return;

			// Load the assembly and find the default report pack name.
			string packName = "Unknown";
			
			ReportPackAttribute reportPackAttr = GetReportPackAttribute( assembly );
			
			if( reportPackAttr == null )
				System.Diagnostics.Trace.WriteLine( "Missing ReportPackAttribute on report assembly: " + assembly.FullName );
			else
				packName = reportPackAttr.Name;
			
			// Attempt to find the exact XML file as requested before trying variations.
			string xmlFragment;
			// The suffix lets a short name such as "Reports.xml" match a namespaced resource like
			// "Pack.Reports.xml". An exact match stops the scan. Otherwise the last suffix match
			// in enumeration order is used.
			string xmlPathEndsWith = "." + xmlPath;

			string xmlPathActual = null;
			foreach( string resourceName in assembly.GetManifestResourceNames() )
			{
				if( resourceName == xmlPath )
				{
					xmlPathActual = xmlPath;
					break;
				}
				else if( resourceName.EndsWith(xmlPathEndsWith) )
				{
					xmlPathActual = resourceName;
				}
			}

			if( xmlPathActual == null )
			{
				System.Diagnostics.Trace.WriteLine( "Missing embedded report definition: " + xmlPath + " (" + assembly.FullName + ")" );
				return;
			}

			// Retrieve the XML report definition.
			try
			{
				using( Stream xmlStream = assembly.GetManifestResourceStream(xmlPathActual) )
				using( StreamReader sr = new StreamReader(xmlStream) )
				{
					xmlFragment = sr.ReadToEnd();
				}
			}
			catch
			{			
				System.Diagnostics.Trace.WriteLine( "Unable to read embedded report definition: " + xmlPath + " (" + assembly.FullName + ")" );
				return;
			}
			
			// An empty resource is traced and imports nothing.
			if( xmlFragment.Length > 0 )
			{
				// Parse the XML report definition and import the reports.
				ImportXmlFragment( packName, xmlFragment );
			}
			else
			{
				System.Diagnostics.Trace.WriteLine( "Zero length embedded report definition: " + xmlPath + " (" + assembly.FullName + ")" );
			}
		}
		
		/// <summary>Imports a C# source file into the repository.</summary>
		public virtual void ImportCS( string csPath )
		{
			throw new System.NotSupportedException();
		}
		
		/// <summary>Imports an array of IReport instances into the report repository.</summary>
		public virtual void ImportIReports( params IReport[] reports )
		{
			// The pack name comes from each report's own defining assembly, so one call can fill
			// several packs.
			foreach( IReport report in reports )
			{
				Type type = report.GetType();
				Assembly assembly = type.Assembly;
	
				// Load the assembly and find the default report pack name.
				string packName = "Unknown";
				ReportPackAttribute reportPackAttr = GetReportPackAttribute( assembly );
				
				if( reportPackAttr == null )
					System.Diagnostics.Trace.WriteLine( "Missing ReportPackAttribute on report assembly: " + assembly.FullName );
				else
					packName = reportPackAttr.Name;
			
					ImportIReport( report, report.GetType(), packName );
			}
		}
		
		/// <summary>Imports an IReport type into the repository.</summary>
		/// <param name="report">The report instance.</param>
		/// <param name="type">The report type definition.</param>
		/// <param name="basePath">The root folder to place the report into.</param>
		private void ImportIReport( IReport report, Type type, string basePath )
		{
			// A report without a ReportAttribute is traced and never added, even though an
			// instance already exists.
			if( !typeof(IReport).IsAssignableFrom( type ) )
				return;

			// Locate the optional report attribute on the type.
			ReportAttribute reportAttribute = GetReportAttribute( type );
			
			if( reportAttribute == null )
			{
				System.Diagnostics.Trace.WriteLine( "Missing ReportAttribute on report type: " + type.FullName );
				return;
			}

			// Don't import hidden reports.
			if( reportAttribute.Hidden )
				return;

			// Retrieve the "full" report name, stripping off the final part.
			// This provides us with a folder path.
			string nestedPath;
			nestedPath = reportAttribute.ReportPath;
			
			int lastSlash = nestedPath.LastIndexOf('\\');
			
			if (lastSlash <= 0)
				nestedPath = string.Empty;
			else
				nestedPath = nestedPath.Substring( 0, lastSlash );

			// Generate a full path to the containing folder.
			string fullPath = this.RootFolderName + @"\" + basePath + @"\" + nestedPath;

			// Retrieve the folder container for this report.
			ReportFolder folder = GetFolder( fullPath, true );
			
			if( folder != null )
				folder.Reports.Add( report );
			else
				System.Diagnostics.Trace.WriteLine( "Unable to locate folder for report type: " + type.FullName );
		}
		
		/// <summary>Retrieves the ReportAttribute from a report type.</summary>
		/// <param name="type">The report type.</param>
		/// <returns>The ReportAttribute, or null.</returns>
		protected ReportAttribute GetReportAttribute( Type type )
		{
			// With inherit false, attributes on base classes are ignored. Only the first attribute
			// is used.
			object[] attrs = type.GetCustomAttributes( typeof(ReportAttribute), false );
			
			if( attrs.Length == 0 )
				return null;
			
			return (ReportAttribute) attrs[0];
		}
		
		/// <summary>Retrieves the ReportPackAttribute from an assembly.</summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns>The ReportPackAttribute, or null.</returns>
		protected ReportPackAttribute GetReportPackAttribute( Assembly assembly )
		{
			object[] attrs = assembly.GetCustomAttributes( typeof(ReportPackAttribute), false );
			
			if( attrs.Length == 0 )
				return null;

			return (ReportPackAttribute) attrs[0];
		}
		
		/// <summary>Retrieves the XmlReportAttributes from an assembly.</summary>
		/// <param name="assembly">The assembly.</param>
		/// <returns>The array of XmlReportAttributes, or null.</returns>
		protected XmlReportAttribute[] GetXmlReportAttributes( Assembly assembly )
		{
			// Returns null rather than an empty array when the assembly has none. Callers check
			// for null.
			object[] attrs = assembly.GetCustomAttributes( typeof(XmlReportAttribute), false );
			
			if( attrs.Length == 0 )
				return null;
			
			XmlReportAttribute[] xmlAttrs = new XmlReportAttribute[attrs.Length];
			for( int idx = 0; idx < xmlAttrs.Length; idx++ )
				xmlAttrs[idx] = (XmlReportAttribute) attrs[idx];
			
			return xmlAttrs;
		}
	}
}
