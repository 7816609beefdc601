// Stand-in for the IE web browser control (AxSHDocVw.AxWebBrowser), a renderer that can't run here.
// It shows a page's text and its links; Navigate raises NavigateComplete2 and DocumentComplete, and a
// clicked link goes through the host's IDocHostUIHandler.TranslateUrl like the real control.
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using MsHtmHstInterop;

namespace AxSHDocVw
{
	public class DWebBrowserEvents2_NavigateComplete2Event
	{
		public object pDisp;
		public object uRL;

		public DWebBrowserEvents2_NavigateComplete2Event( object pDisp, object uRL )
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
		}
	}

	public class DWebBrowserEvents2_DocumentCompleteEvent
	{
		public object pDisp;
		public object uRL;

		public DWebBrowserEvents2_DocumentCompleteEvent( object pDisp, object uRL )
		{
			this.pDisp = pDisp;
			this.uRL = uRL;
		}
	}

	public delegate void DWebBrowserEvents2_NavigateComplete2EventHandler( object sender, DWebBrowserEvents2_NavigateComplete2Event e );
	public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler( object sender, DWebBrowserEvents2_DocumentCompleteEvent e );

	public class AxWebBrowser : Panel, ISupportInitialize
	{
		// One LinkLabel per line: Mono's LinkLabel measures at most 32 links.
		private string pageText = "";
		private PageDocument document;
		private string location = "about:blank";

		public event DWebBrowserEvents2_NavigateComplete2EventHandler NavigateComplete2;
		public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

		public AxWebBrowser()
		{
			document = new PageDocument( this );
			AutoScroll = true;
			BackColor = System.Drawing.SystemColors.Window;
		}

		public ContainerControl ContainingControl { get; set; }

		public AxHost.State OcxState { get; set; }

		public object Document
		{
			get { return document; }
		}

		/// <summary>The page's text, as shown.</summary>
		public string PageText
		{
			get { return pageText; }
		}

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		/// <summary>
		/// Unlike the real control, this loads synchronously and raises both events before
		/// returning, and it ignores Flags, TargetFrameName, PostData and Headers.
		/// </summary>
		public void Navigate( string URL, ref object Flags, ref object TargetFrameName, ref object PostData, ref object Headers )
		{
			location = URL;
			string html = "";
			if( URL.StartsWith( "file://" ) )
			{
				html = File.ReadAllText( URL.Substring( "file://".Length ) );
			}
			else if( URL != "about:blank" )
			{
				html = URL;
			}

			ShowPage( html );

			if( NavigateComplete2 != null )
			{
				NavigateComplete2( this, new DWebBrowserEvents2_NavigateComplete2Event( document, URL ) );
			}
			if( DocumentComplete != null )
			{
				DocumentComplete( this, new DWebBrowserEvents2_DocumentCompleteEvent( document, URL ) );
			}
		}

		/// <summary>
		/// Follows a link of the page as a click does: the host's TranslateUrl sees it first.
		/// </summary>
		public void ClickLink( string target )
		{
			string url = target;
			if( document.UIHandler != null )
			{
				document.UIHandler.TranslateUrl( 0, target, out url );
			}

			if( url == null || url.StartsWith( "javascript:" ) || url.StartsWith( "#" ) )
			{
				return;
			}

			object missing = null;
			if( location.StartsWith( "file://" ) && url.IndexOf( "://" ) < 0 && url != "about:blank" )
			{
				url = "file://" + Path.Combine( Path.GetDirectoryName( location.Substring( "file://".Length ) ), url );
			}
			Navigate( url, ref missing, ref missing, ref missing, ref missing );
		}

		private void OnPageLinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
		{
			ClickLink( (string)e.Link.LinkData );
		}

		/// <summary>
		/// Only text and links are kept; images, forms, styles and scripts show nothing, where the
		/// real control renders them.
		/// </summary>
		private void ShowPage( string html )
		{
			StringBuilder text = new StringBuilder();
			ArrayList links = new ArrayList();
			int linkStart = -1;
			string linkTarget = null;
			bool hidden = false;

			html = Regex.Replace( html, @"<(script|style|title)[^>]*>.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase );
			foreach( string part in Regex.Split( html, "(<[^>]*>)" ) )
			{
				if( !part.StartsWith( "<" ) )
				{
					if( !hidden )
					{
						text.Append( Regex.Replace( HttpUtility.HtmlDecode( part ), @"\s+", " " ) );
					}
					continue;
				}

				Match tag = Regex.Match( part, @"^<(/?)(\w+)" );
				string name = tag.Groups[2].Value.ToLower();
				bool closing = tag.Groups[1].Value.Length > 0;
				if( name == "a" && !closing )
				{
					Match href = Regex.Match( part, "href\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase );
					if( href.Success )
					{
						linkStart = text.Length;
						linkTarget = HttpUtility.HtmlDecode( href.Groups[2].Value + href.Groups[3].Value + href.Groups[4].Value );
					}
				}
				else if( name == "a" && linkStart >= 0 )
				{
					if( text.Length > linkStart )
					{
						links.Add( new object[] { linkStart, text.Length - linkStart, linkTarget } );
					}
					linkStart = -1;
				}
				else if( name == "td" || name == "th" )
				{
					if( closing )
					{
						text.Append( '\t' );
					}
				}
				else if( name == "br" || name == "tr" || name == "p" || name == "div" || name == "table" || name == "li" || ( name.Length == 2 && name[0] == 'h' && char.IsDigit( name[1] ) ) )
				{
					if( text.Length > 0 && text[text.Length - 1] != '\n' )
					{
						text.Append( '\n' );
					}
				}
			}

			SuspendLayout();
			while( Controls.Count > 0 )
			{
				Controls[0].Dispose();
			}
			pageText = text.ToString();
			int start = 0;
			int top = 4;
			while( start <= pageText.Length )
			{
				int end = pageText.IndexOf( '\n', start );
				if( end < 0 )
				{
					end = pageText.Length;
				}
				LinkLabel line = new LinkLabel();
				line.AutoSize = true;
				line.Location = new System.Drawing.Point( 4, top );
				line.Text = pageText.Substring( start, end - start );
				line.Links.Clear();
				foreach( object[] link in links )
				{
					int from = Math.Max( (int)link[0], start );
					int to = Math.Min( (int)link[0] + (int)link[1], end );
					if( to > from )
					{
						line.Links.Add( from - start, to - from, link[2] );
					}
				}
				line.LinkClicked += new LinkLabelLinkClickedEventHandler( OnPageLinkClicked );
				Controls.Add( line );
				top += line.PreferredHeight;
				start = end + 1;
			}
			ResumeLayout();
			AutoScrollPosition = new System.Drawing.Point( 0, 0 );
		}

		/// <summary>
		/// The document offers only body, scrollTop, scrollLeft and SetUIHandler, a small part of
		/// what the real mshtml document exposes.
		/// </summary>
		private class PageDocument : mshtml.IHTMLDocument2, mshtml.IHTMLElement, mshtml.IHTMLElement2, ICustomDoc
		{
			private AxWebBrowser owner;

			public PageDocument( AxWebBrowser owner )
			{
				this.owner = owner;
			}

			public IDocHostUIHandler UIHandler;

			public void SetUIHandler( IDocHostUIHandler pUIHandler )
			{
				UIHandler = pUIHandler;
			}

			public mshtml.IHTMLElement body
			{
				get { return this; }
			}

			public int scrollTop
			{
				get { return -owner.AutoScrollPosition.Y; }
				set { owner.AutoScrollPosition = new System.Drawing.Point( -owner.AutoScrollPosition.X, value ); }
			}

			public int scrollLeft
			{
				get { return -owner.AutoScrollPosition.X; }
				set { owner.AutoScrollPosition = new System.Drawing.Point( value, -owner.AutoScrollPosition.Y ); }
			}
		}
	}
}
