using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;

namespace Brareza.Diagnostics.AutoUpdate
{
	/// <summary>
	/// Client of the update service. The service's address comes from the BRAREZA_UPDATE_URL
	/// environment variable (e.g. http://127.0.0.1:8731/); GET {address}/updates?product=&amp;version=
	/// answers &lt;updates&gt;&lt;update product version url&gt;description&lt;/update&gt;...&lt;/updates&gt;,
	/// the updates newer than the version asked about. With no address, or no answer within a few
	/// seconds, there are no updates.
	/// </summary>
	public class UpdateService
	{
		public const string UrlVariable = "BRAREZA_UPDATE_URL";
		private const int Timeout = 3000;

		private string url;

		public UpdateService()
		{
			this.url = Environment.GetEnvironmentVariable( UrlVariable );
		}

		public UpdateDescriptor[] GetUpdates( string product, Version currentVersion )
		{
			if( this.url == null || this.url.Trim().Length == 0 )
			{
				return new UpdateDescriptor[0];
			}

			try
			{
				string query = this.url.Trim().TrimEnd( '/' ) + "/updates?product=" + Uri.EscapeDataString( product ) +
					"&version=" + Uri.EscapeDataString( currentVersion.ToString() );
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create( query );
				request.Timeout = Timeout;
				request.ReadWriteTimeout = Timeout;

				XmlDocument document = new XmlDocument();
				using( WebResponse response = request.GetResponse() )
				{
					document.Load( response.GetResponseStream() );
				}

				ArrayList updates = new ArrayList();
				foreach( XmlElement node in document.SelectNodes( "updates/update" ) )
				{
					updates.Add( new UpdateDescriptor( node.GetAttribute( "product" ), new Version( node.GetAttribute( "version" ) ),
						node.InnerText, node.GetAttribute( "url" ) ) );
				}

				return (UpdateDescriptor[])updates.ToArray( typeof( UpdateDescriptor ) );
			}
			catch( Exception e )
			{
				Trace.WriteLine( "Update service not available: " + e.Message );
				return new UpdateDescriptor[0];
			}
		}

		/// <summary>
		/// Downloads the update's installer into folder (the temporary folder when null) and returns
		/// the path of the file.
		/// </summary>
		public string RetrieveUpdate( UpdateDescriptor update, string folder )
		{
			if( folder == null )
			{
				folder = Path.GetTempPath();
			}

			Uri uri = new Uri( update.Url );
			string path = Path.Combine( folder, Path.GetFileName( Uri.UnescapeDataString( uri.AbsolutePath ) ) );
			using( WebClient client = new WebClient() )
			{
				client.DownloadFile( uri, path );
			}
			return path;
		}

		/// <summary>
		/// Starts the installer; it runs on after the program exits.
		/// </summary>
		public void InstallUpdate( string installerPath )
		{
			ProcessStartInfo info = new ProcessStartInfo( installerPath );
			info.UseShellExecute = true;
			Process.Start( info );
		}
	}
}
