namespace Brareza.Profiling.UI.Forms
{
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Data;
	using System.Diagnostics;
	using System.Drawing;
	using System.IO;
	using System.Reflection;
	using System.Text;
	using System.Web;
	using System.Windows.Forms;
	using System.Xml;
	using Brareza.Profiling.Reporting;
	using Brareza.Diagnostics.UI.Controls;
	using Brareza.Diagnostics.UI.Forms;
	using MsHtmHstInterop;

	/// <summary>
	/// Hosts the browser control and implements its UI-handler interface; most interface members do
	/// nothing or return null.
	/// </summary>
	public class ReportBrowserForm : System.Windows.Forms.Form, IDocHostUIHandler
	{
		private System.Windows.Forms.ImageList imageList;
		/// <summary>
		/// Paths of temp HTML files written by ShowHtml; the current page's file stays listed until
		/// the next page replaces it or the form is disposed.
		/// </summary>
		private System.Collections.ArrayList tempFiles = new ArrayList();
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Panel sideBar;
		private Brareza.Diagnostics.UI.Controls.HandleSplitter sideBarSplitter;
		private AxSHDocVw.AxWebBrowser axWebBrowser1;
		private System.Windows.Forms.ToolBar toolBar;
		private System.Windows.Forms.ToolBarButton toolBarSave;
		private System.Windows.Forms.ToolBarButton toolBarSaveHtml;
		private System.Windows.Forms.SaveFileDialog saveFileDialog;
		private System.Windows.Forms.SaveFileDialog saveFileHtmlDialog;
		private System.Windows.Forms.ToolBarButton toolBarOpen;
		private System.Windows.Forms.OpenFileDialog openFileDialog;
		/// <summary>
		/// Maps a column index to the direction last applied to it (true for ascending);
		/// SwitchSorting reads and flips it.
		/// </summary>
		private System.Collections.Hashtable sorting = new Hashtable();
		private System.Windows.Forms.TreeView tocTree;
		private System.Windows.Forms.ImageList embeddedImages;
		private System.ComponentModel.IContainer components;
		private MainForm mainForm;
		// scroll position to restore
		private int pendingScrollX;
		/// <summary>
		/// Both fields use -1 to mean no restore is pending, and a restore needs both to differ
		/// from -1.
		/// </summary>
		private int pendingScrollY;
		private System.Data.DataSet activeDataSet;
		private HtmlRenderer activeRenderer;
		/// <summary>
		/// ID of the table last passed to ShowTable, so RefreshData can render it again after a
		/// sort.
		/// </summary>
		private string activeTableID;

        /// <summary>
        /// Without a main form, sqlfilter and codefilter links are not handled here and pass on to
        /// the Link event.
        /// </summary>
        public ReportBrowserForm() : this(null)
        {
        }

        public ReportBrowserForm(MainForm mainForm)
		{
			this.mainForm = mainForm;
			InitializeComponent();
			// InitializeBrowser needs the browser control that InitializeComponent creates.
			InitializeBrowser();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}

			// Deletes any temp HTML files still listed; each failed deletion is ignored so the
			// rest are still tried and base disposal still runs.
			try
			{
				if (this.tempFiles != null)
				{
					foreach (string name in tempFiles)
					{
						try
						{
							if (File.Exists(name))
							{
								File.Delete(name);
							}
						}
						catch
						{

						}
					}
				}
			}
			catch
			{

			}

			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ReportBrowserForm));
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.panel1 = new System.Windows.Forms.Panel();
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			this.sideBarSplitter = new Brareza.Diagnostics.UI.Controls.HandleSplitter();
			this.sideBar = new System.Windows.Forms.Panel();
			this.tocTree = new System.Windows.Forms.TreeView();
			this.toolBar = new System.Windows.Forms.ToolBar();
			this.toolBarOpen = new System.Windows.Forms.ToolBarButton();
			this.toolBarSave = new System.Windows.Forms.ToolBarButton();
			this.toolBarSaveHtml = new System.Windows.Forms.ToolBarButton();
			this.saveFileDialog = new System.Windows.Forms.SaveFileDialog();
			this.saveFileHtmlDialog = new System.Windows.Forms.SaveFileDialog();
			this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
			this.embeddedImages = new System.Windows.Forms.ImageList(this.components);
			this.panel1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
			this.sideBar.SuspendLayout();
			this.SuspendLayout();
			// 
			// imageList
			// 
			this.imageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.imageList.ImageSize = new System.Drawing.Size(16, 16);
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.axWebBrowser1);
			this.panel1.Controls.Add(this.sideBarSplitter);
			this.panel1.Controls.Add(this.sideBar);
			this.panel1.Controls.Add(this.toolBar);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel1.DockPadding.All = 8;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(696, 549);
			this.panel1.TabIndex = 5;
			// 
			// axWebBrowser1
			// 
			this.axWebBrowser1.ContainingControl = this;
			this.axWebBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axWebBrowser1.Enabled = true;
			this.axWebBrowser1.Location = new System.Drawing.Point(217, 34);
			this.axWebBrowser1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
			this.axWebBrowser1.Size = new System.Drawing.Size(471, 507);
			this.axWebBrowser1.TabIndex = 4;
			this.axWebBrowser1.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.axWebBrowser1_NavigateComplete2);
			this.axWebBrowser1.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.axWebBrowser1_DocumentComplete);
			// 
			// sideBarSplitter
			// 
			this.sideBarSplitter.Location = new System.Drawing.Point(208, 34);
			this.sideBarSplitter.Mode = Brareza.Diagnostics.UI.Controls.HandleSplitterMode.Expanded;
			this.sideBarSplitter.Name = "sideBarSplitter";
			this.sideBarSplitter.Size = new System.Drawing.Size(9, 507);
			this.sideBarSplitter.TabIndex = 3;
			this.sideBarSplitter.TabStop = false;
			this.sideBarSplitter.Visible = false;
			this.sideBarSplitter.DoubleClick += new System.EventHandler(this.sideBarSplitter_DoubleClick);
			// 
			// sideBar
			// 
			this.sideBar.Controls.Add(this.tocTree);
			this.sideBar.Dock = System.Windows.Forms.DockStyle.Left;
			this.sideBar.Location = new System.Drawing.Point(8, 34);
			this.sideBar.Name = "sideBar";
			this.sideBar.Size = new System.Drawing.Size(200, 507);
			this.sideBar.TabIndex = 2;
			this.sideBar.Visible = false;
			// 
			// tocTree
			// 
			this.tocTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tocTree.HideSelection = false;
			this.tocTree.ImageList = this.imageList;
			this.tocTree.ItemHeight = 24;
			this.tocTree.Location = new System.Drawing.Point(0, 0);
			this.tocTree.Name = "tocTree";
			this.tocTree.Size = new System.Drawing.Size(200, 507);
			this.tocTree.TabIndex = 0;
			this.tocTree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tocTree_AfterSelect);
			// 
			// toolBar
			// 
			this.toolBar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
			this.toolBar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																					   this.toolBarOpen,
																					   this.toolBarSave,
																					   this.toolBarSaveHtml});
			this.toolBar.ButtonSize = new System.Drawing.Size(24, 24);
			this.toolBar.Divider = false;
			this.toolBar.DropDownArrows = true;
			this.toolBar.ImageList = this.imageList;
			this.toolBar.Location = new System.Drawing.Point(8, 8);
			this.toolBar.Name = "toolBar";
			this.toolBar.ShowToolTips = true;
			this.toolBar.Size = new System.Drawing.Size(680, 26);
			this.toolBar.TabIndex = 5;
			this.toolBar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar_ButtonClick);
			// 
			// toolBarOpen
			// 
			this.toolBarOpen.ImageIndex = 2;
			this.toolBarOpen.ToolTipText = "Open Results File";
			// 
			// toolBarSave
			// 
			this.toolBarSave.Enabled = false;
			this.toolBarSave.ImageIndex = 3;
			this.toolBarSave.ToolTipText = "Save as Results File";
			// 
			// toolBarSaveHtml
			// 
			this.toolBarSaveHtml.Enabled = false;
			this.toolBarSaveHtml.ImageIndex = 4;
			this.toolBarSaveHtml.ToolTipText = "Save as HTML";
			// 
			// saveFileDialog
			// 
			this.saveFileDialog.DefaultExt = "prr";
			this.saveFileDialog.Filter = "Results Files (*.prr)|*.prr|All Files (*.*)|*.*";
			this.saveFileDialog.Title = "Save Results";
			// 
			// saveFileHtmlDialog
			// 
			this.saveFileHtmlDialog.DefaultExt = "htm";
			this.saveFileHtmlDialog.Filter = "HTML Files (*.htm;*.html)|*.htm;*.html|All Files (*.*)|*.*";
			this.saveFileHtmlDialog.Title = "Save Results as HTML";
			// 
			// openFileDialog
			// 
			this.openFileDialog.DefaultExt = "prr";
			this.openFileDialog.Filter = "Results Files (*.prr)|*.prr|All Files (*.*)|*.*";
			this.openFileDialog.Title = "Open Results";
			// 
			// embeddedImages
			// 
			this.embeddedImages.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.embeddedImages.ImageSize = new System.Drawing.Size(8, 8);
			this.embeddedImages.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// ReportBrowserForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 14);
			this.ClientSize = new System.Drawing.Size(696, 549);
			this.Controls.Add(this.panel1);
			this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "ReportBrowserForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Report";
			this.panel1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
			this.sideBar.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void InitializeBrowser()
		{
			// Clear navigates to about:blank before the document is cast to the custom-document
			// interface and given this form as UI handler; from then on the browser calls
			// TranslateUrl for URLs and GetHostInfo for host flags.
			Clear();

			ICustomDoc theDoc = (ICustomDoc) axWebBrowser1.Document;
			theDoc.SetUIHandler(this);

			axWebBrowser1.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.axWebBrowser1_NavigateComplete2);
			axWebBrowser1.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.axWebBrowser1_DocumentComplete);
		}

		private void Clear()
		{
			// Resets the scroll sentinel so a blank page never triggers a restore.
			this.pendingScrollX = pendingScrollY = -1;

			object dummy = Missing.Value;
			string emptyHtml = "about:blank";

			this.axWebBrowser1.Navigate
				(
				emptyHtml,
				ref dummy,
				ref dummy,
				ref dummy,
				ref dummy
				);
		}

		private void ShowHtmlFile(string path)
		{
			if (!File.Exists(path))
			{
				throw new IOException("File not found: " + path);
			}

			object dummy = Missing.Value;

			path = "file://" + path;
			
			// Records the current page's scroll offsets before navigating, and DocumentComplete
			// applies them once the new page has loaded, so re-rendering a table after a sort
			// keeps the view in place; with no body, -1 marks that nothing is to be restored.
			mshtml.IHTMLElement2 body = (mshtml.IHTMLElement2) ((mshtml.IHTMLDocument2) axWebBrowser1.Document).body;
			if (body != null)
			{
				pendingScrollY = body.scrollTop;
				pendingScrollX = body.scrollLeft;
			}
			else
			{
				pendingScrollX = -1;
				pendingScrollY = -1;
			}

			axWebBrowser1.Navigate
				(
				path,
				ref dummy,
				ref dummy,
				ref dummy,
				ref dummy
				);
		}

		private void ScrollTo(int scrollX, int scrollY)
		{
			mshtml.IHTMLElement2 body = (mshtml.IHTMLElement2) ((mshtml.IHTMLDocument2) axWebBrowser1.Document).body;
			// Only acts when a body exists and neither pending value is the -1 sentinel.
			if (body != null && pendingScrollX != -1 && pendingScrollY != -1)
			{
				body.scrollTop  = pendingScrollY;
				body.scrollLeft = pendingScrollX; 
			}
		}

		private void ShowHtml(string html)
		{
			// create the new temp file that will be used
			ArrayList tempFilesX = new ArrayList(tempFiles);

			// The list was copied before the new file is added, so the loop below deletes only
			// older files and can remove them from tempFiles while iterating the copy.
			string name = Path.GetTempFileName();
			// Written as UTF-8 without a byte order mark, overwriting the empty file that
			// GetTempFileName created.
			using (StreamWriter writer = new StreamWriter(name, false, new UTF8Encoding(false, false)))
			{
				writer.WriteLine(html);
			}

			tempFiles.Add(name);
			
			// The browser is pointed at the new file before the old ones are deleted.
			this.ShowHtmlFile(name);

			// delete the last temp file that was used
			foreach (string fileName in tempFilesX)
			{
				try
				{
					if (File.Exists(fileName))
					{
						File.Delete(fileName);
					}
					// A file leaves the list only when deletion does not throw; one that fails
					// stays listed for a later attempt or for Dispose.
					tempFiles.Remove(fileName);
				}
				catch
				{
				}
			}
		}

		public virtual void ShowDataSet(DataSet dataSet)
		{
			// A fresh renderer is made for each data set; Save and SaveHtml do nothing until both
			// the data set and the renderer are set.
			this.activeDataSet = dataSet;
			this.activeRenderer = new HtmlRenderer();

			// With zero or one table the side bar and splitter are hidden.
			if (dataSet.Tables.Count <= 1)
			{
				this.sideBarSplitter.Visible = false;
				this.sideBar.Visible = false;
				this.sideBarSplitter.Mode = HandleSplitterMode.Collapsed;
			}
			else
			{
				this.sideBarSplitter.Visible = true;
				this.sideBar.Visible = true;
				this.sideBarSplitter.Mode = HandleSplitterMode.Expanded;
			}

			this.toolBarSave.Enabled = true;
			this.toolBarSaveHtml.Enabled = true;

			// BuildToc also shows the first root table, so the browser page follows the new data
			// set.
			this.BuildToc();
		}

		private void BuildToc()
		{
			// Holds the ID of the first root added to the tree, which becomes the table shown.
			string firstLinkTarget = null;

			this.tocTree.Nodes.Clear();

			if (this.activeDataSet == null)
			{
				return;
			}

			// build root subtrees
			foreach (DataTable root in this.activeDataSet.Tables)
			{
				string tableName = root.TableName;
				string id = root.ExtendedProperties["ID"] as string;
				string linkTarget = root.ExtendedProperties["LinkTarget"] as string;

				// A root table needs a non-empty name and ID, a name not starting with '#', and no
				// LinkTarget; tables with a LinkTarget appear only as children reached through
				// links.
				if (tableName != null && id != null && tableName.Length > 0 && id.Length > 0 && !tableName.StartsWith("#"))
				{
					// only if not a target of a link
					if (linkTarget == null || linkTarget.Length == 0)
					{
						TreeNode node = CreateTocNode(root);
						// Each root starts its own consumed set, so one link target may appear
						// under several roots but only once within a root's subtree.
						BuildTocSubTree(node, root, new Hashtable());
						this.tocTree.Nodes.Add(node);

						if (firstLinkTarget == null)
						{
							firstLinkTarget = id;
						}
					}
				}
			}

			// If no table qualifies as a root, the current page is left as it is.
			if (firstLinkTarget != null)
			{
				this.ShowTableByID(firstLinkTarget);
			}
		}

		private void BuildTocSubTree(TreeNode rootNode, DataTable rootTable, Hashtable consumed)
		{
			// For each column with a LinkTo property, each row yields a link target: LinkTo alone,
			// or LinkTo followed by the row's derived LinkOn value in parentheses, e.g. LinkTo
			// Calls with derived value 42 gives Calls(42).
			foreach (DataColumn column in rootTable.Columns)
			{
				string link = column.ExtendedProperties["LinkTo"] as string;
				if (link != null && link.Length > 0)
				{
					foreach (DataRow row in rootTable.Rows)
					{
						string target;
						string linkOn = column.ExtendedProperties["LinkOn"] as string;
						if (linkOn != null && linkOn.Length > 0)
						{
							linkOn = XmlReport.DeriveLinkOn(linkOn, row);
							target = link + "(" + linkOn + ")";
						}
						else
						{
							target = link;
						}

						// The consumed set is shared down the recursion, so a target already
						// placed is skipped; this also ends the recursion when tables link back to
						// each other.
						if (target != null && !consumed.Contains(target))
						{
							consumed[target] = target;

							// Only the first table whose LinkTarget equals the target becomes the
							// child, and its own links are expanded beneath it.
							foreach (DataTable child in rootTable.DataSet.Tables)
							{
								string linkTarget = child.ExtendedProperties["LinkTarget"] as string;
								if (linkTarget == target)
								{
									TreeNode childNode = CreateTocNode(child);
									BuildTocSubTree(childNode, child, consumed);
						
									rootNode.Nodes.Add(childNode);
									break;
								}
							}
						}
					}
				}
			}
		}

		private TreeNode CreateTocNode(DataTable table)
		{
			// Carriage returns are removed from the displayed name; the Tag holds the table ID,
			// which SelectInToc and tocTree_AfterSelect use.
			TreeNode node = new TreeNode(table.TableName.Replace("\r", ""), 0, 0);
			node.Tag = table.ExtendedProperties["ID"] as string;

			string icon = table.ExtendedProperties["Icon"] as string;
			if (icon != null)
			{
				int index;

				// Maps the Icon property, case-insensitively, to a position in imageList; an
				// unknown name leaves the node on image 0 given in the constructor.
				switch (icon.ToLower())
				{
					case "collections": 
						index = 5;
						break;
					case "webrequests": 
						index = 6;
						break;
					case "messages": 
						index = 7;
						break;
					case "items": 
						index = 8;
						break;
					case "chart": 
						index = 9;
						break;
					case "options": 
						index = 10;
						break;
					case "clock": 
						index = 11;
						break;
					case "webservices": 
						index = 12;
						break;
					default: 
						index = -1;
						break;
				}
					
				if (index >= 0)
				{
					node.ImageIndex = node.SelectedImageIndex = index;
				}
			}

			return node;
		}

		/// <summary>
		/// Renders the active table again, e.g. after SetOrdering changed its view's sort; with no
		/// active table it blanks the browser.
		/// </summary>
		public virtual void RefreshData()
		{
			this.ShowTableByID(this.activeTableID);
		}


		/// <summary>
		/// Shows the first table whose ID property equals id; the cast means any ID property must
		/// be a string. With no data set, renderer or id, or no match, ShowTable(null) blanks the
		/// page.
		/// </summary>
		public virtual void ShowTableByID(string id)
		{
			if (this.activeDataSet == null || this.activeRenderer == null || id == null)
			{
				this.ShowTable(null);
				return;
			}


			DataTable tableFound = null;

			foreach (DataTable table in this.activeDataSet.Tables)
			{
				string tableID = (string) table.ExtendedProperties["ID"];
				if (tableID == id)
				{
					tableFound = table;
					break;
				}
			}

			this.ShowTable(tableFound);
		}

		private void SelectInToc(string id)
		{
			if (id == null)
			{
				return;
			}

			this.SelectInToc(id, this.tocTree.Nodes);
		}

		/// <summary>
		/// Depth-first search that selects the first node whose Tag equals id and stops; returns
		/// false when no node in the collection or its descendants matches.
		/// </summary>
		private bool SelectInToc(string id, TreeNodeCollection nodes)
		{
			foreach (TreeNode node in nodes)
			{
				if ((node.Tag as string) == id)
				{
					// Setting SelectedNode raises AfterSelect; the flag in tocTree_AfterSelect
					// keeps a selection made while it is already showing a table from starting
					// another show.
					node.TreeView.SelectedNode = node;
					return true;
				}

				if (SelectInToc(id, node.Nodes))
				{
					return true;
				}					
			}

			return false;
		}

		/// <summary>
		/// Records the ID, syncs the tree selection, renders the table to an HTML string and shows
		/// it through a temp file; a null table clears the active ID and blanks the page.
		/// </summary>
		public virtual void ShowTable(DataTable table)
		{
			if (table != null)
			{
				string id = table.ExtendedProperties["ID"] as string;
				this.activeTableID = id;

				if (id != null)
				{
					this.SelectInToc(id);
				}

				StringWriter stringWriter = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(stringWriter);
				this.activeRenderer.Render(table, writer, true);
				// Clear resets the pending scroll before ShowHtml records it again from the
				// current body.
				this.Clear();
				this.ShowHtml(stringWriter.ToString());
			}
			else
			{
				this.activeTableID = null;
				this.Clear();
			}
		}
		
		/// <summary>
		/// The built-in handler runs first; Link is raised only when it reports the URL as not
		/// handled.
		/// </summary>
		protected virtual void OnLink(string subUrl)
		{
			if (this.DefaultLinkHandler(subUrl))
			{
				return;
			}

			if (this.Link != null)
			{
				this.Link(this, new LinkEventArgs(subUrl));
			}
		}

		/// <summary>
		/// Splits subUrl at the first '?' into action and query; each '&amp;'-separated entry is
		/// URL-decoded into key and value, and an entry without '=' maps to itself. E.g.
		/// sort?t=Calls&amp;c=Time gives action sort with t=Calls and c=Time. Returns true when the
		/// action was handled.
		/// </summary>
		private bool DefaultLinkHandler(string subUrl)
		{
			string url;
			StringDictionary parameters = new StringDictionary();

			int pos;
			string tmp = subUrl;
			if ((pos = tmp.IndexOf('?')) >= 0)
			{
				url = tmp.Substring(0, pos);
				
				string query = tmp.Substring(pos + 1);

				string[] entries = query.Split( new char[] { '&' } );
				for (int n = 0; n < entries.Length; n++)
				{
					pos = entries[n].IndexOf('=');
					if (pos < 0)
					{
						parameters[HttpUtility.UrlDecode(entries[n])] = HttpUtility.UrlDecode(entries[n]);
					}
					else
					{
						parameters[HttpUtility.UrlDecode(entries[n].Substring(0, pos))] = 
							HttpUtility.UrlDecode(entries[n].Substring(pos + 1));
					}
				}
			}
			else
			{
				url = tmp;
			}

			// Trailing slashes or backslashes are trimmed, so sort/ also matches sort; an unknown
			// action returns false.
			switch (url.TrimEnd(new char[] { '/', '\\' }))
			{
				case "sort":

					// Sorts table t by column c; a missing data set, table or column returns
					// false, while an exception is traced and the link still counts as handled.
					try
					{
						if (this.activeDataSet == null)
						{
							return false;
						}

						DataTable table = this.activeDataSet.Tables[parameters["t"]];
						if (table == null)
						{
							return false;
						}

						int column = table.Columns.IndexOf(parameters["c"]);

						if (column < 0)
						{
							return false;
						}

						this.SwitchSorting(table, column);
					}
					catch (Exception exception)
					{
						Trace.WriteLine(exception.ToString());
					}
					return true;

				case "item":
					// Opens a new, non-modal ItemBrowser for the i parameter.
					ItemBrowser browser = new ItemBrowser(parameters["i"]);
					browser.Show();
					return true;

				case "drilldown":
					// Shows the first table whose LinkTarget equals l, as linked by
					// BuildTocSubTree; with no l or no match the link is passed on.
					string linkTarget = parameters["l"];
					if (linkTarget != null)
					{
						if (this.activeDataSet != null)
						{
							foreach (DataTable table in this.activeDataSet.Tables)
							{
								string tableLinkTarget = table.ExtendedProperties["LinkTarget"] as string;
								if (tableLinkTarget != null && tableLinkTarget == linkTarget)
								{
									this.ShowTable(table);
									return true;
								}
							}
						}
					}

					return false;

				case "sqlfilter":
						
					// Filter links need the main form, which gets the f parameter as its filter,
					// comes to the front and switches to the matching tab; without it the link is
					// passed on to Link.
					if (this.mainForm != null)
					{
						this.mainForm.SetSqlFilter(parameters["f"], true);
						this.mainForm.BringToFront();
						this.mainForm.ShowSqlTab();
						return true;
					}

					return false;

				case "codefilter":
						
					// Same as sqlfilter, for the code filter and tab.
					if (this.mainForm != null)
					{
						this.mainForm.SetCodeFilter(parameters["f"], true);
						this.mainForm.BringToFront();
						this.mainForm.ShowCodeTab();
						return true;
					}

					return false;
			}
			return false;
		}

		/// <summary>
		/// Builds a sort expression such as Time DESC for the table's default view, then re-renders
		/// the active table so the page shows the new order.
		/// </summary>
		private void SetOrdering(DataTable table, int column, bool ascending)
		{
			StringBuilder sort = new StringBuilder();
			sort.Append(table.Columns[column].ColumnName);

			if (ascending)
			{
				sort.Append(" ASC");
			}
			else
			{
				sort.Append(" DESC");
			}

			table.DefaultView.Sort = sort.ToString();
			this.RefreshData();
		}

		/// <summary>
		/// The first click on a column index sorts ascending and each later click flips it: no
		/// entry gives true, true gives false, false gives true. State is kept per column index,
		/// not per table.
		/// </summary>
		private void SwitchSorting(DataTable table, int column)
		{
			try
			{
				object ztmp = sorting[column];
				bool zadd = ztmp != null ? !(bool) ztmp : true;

				sorting[column] = zadd;

				this.SetOrdering(table, column, zadd);

			}
			catch (Exception exception)
			{
				Trace.WriteLine(exception.ToString());
			}
		}

		protected virtual void OnSqlLink(string subUrl)
		{
			if (this.SqlLink != null)
			{
				this.SqlLink(this, new LinkEventArgs(subUrl));
			}
		}

		protected virtual void OnCodeLink(string subUrl)
		{
			if (this.CodeLink != null)
			{
				this.CodeLink(this, new LinkEventArgs(subUrl));
			}
		}

		public event LinkEventHandler SqlLink;
		public event LinkEventHandler CodeLink;
		public event LinkEventHandler Link;

		#region IDocHostUIHandler Members

		void IDocHostUIHandler.EnableModeless(int fEnable)
		{
		}

		void IDocHostUIHandler.GetOptionKeyPath(out string pchKey, uint dw)
		{
			pchKey = null;
		}

		void IDocHostUIHandler.TranslateAccelerator(ref MsHtmHstInterop.tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID)
		{
		}

		void IDocHostUIHandler.FilterDataObject(MsHtmHstInterop.IDataObject pDO, out MsHtmHstInterop.IDataObject ppDORet)
		{
			ppDORet = null;
		}

		void IDocHostUIHandler.OnFrameWindowActivate(int fActivate)
		{

		}

		void IDocHostUIHandler.UpdateUI()
		{
		}

		void IDocHostUIHandler.ShowContextMenu(uint dwID, ref MsHtmHstInterop.tagPOINT ppt, object pcmdtReserved, object pdispReserved)
		{
		}

		void IDocHostUIHandler.TranslateUrl(uint dwTranslate, string pchURLIn, out string ppchURLOut)
		{
			if 
				(
				pchURLIn.Length > "profiler://".Length &&
				pchURLIn.Substring(0, "profiler://".Length).ToLower() == "profiler://"
				)
			{
				string subUrl = pchURLIn.Substring("profiler://".Length);
				this.OnLink(subUrl);

				if (subUrl.StartsWith("sql/"))
				{
					this.OnSqlLink(subUrl.Substring(4));
				}
				else if (subUrl.StartsWith("code/"))
				{
					this.OnCodeLink(subUrl.Substring(5));
				}

				ppchURLOut = "javascript:";
			}
			else
			{
				ppchURLOut = pchURLIn;
			}
		}

		void IDocHostUIHandler.ShowUI(uint dwID, MsHtmHstInterop.IOleInPlaceActiveObject pActiveObject, MsHtmHstInterop.IOleCommandTarget pCommandTarget, MsHtmHstInterop.IOleInPlaceFrame pFrame, MsHtmHstInterop.IOleInPlaceUIWindow pDoc)
		{
		}

		void MsHtmHstInterop.IDocHostUIHandler.GetExternal(out object ppDispatch)
		{
			ppDispatch = null; 
		}

		void IDocHostUIHandler.ResizeBorder(ref tagRECT prcBorder, MsHtmHstInterop.IOleInPlaceUIWindow pUIWindow, int fRameWindow)
		{
		}

		void IDocHostUIHandler.GetDropTarget(MsHtmHstInterop.IDropTarget pDropTarget, out MsHtmHstInterop.IDropTarget ppDropTarget)
		{
			ppDropTarget = null;
		}

		void IDocHostUIHandler.GetHostInfo(ref MsHtmHstInterop._DOCHOSTUIINFO pInfo)
		{
			// Adds one host flag bit to the flags the browser supplies, keeping the others.
			pInfo.dwFlags |= 0x00002000;
		}

		void IDocHostUIHandler.HideUI()
		{
		}

		void IDocHostUIHandler.OnDocWindowActivate(int fActivate)
		{
		}

		#endregion

		private void axWebBrowser1_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e)
		{
		}

		/// <summary>
		/// Applies the scroll recorded by ShowHtmlFile once per load, then resets the sentinel so a
		/// later load such as about:blank does not restore it.
		/// </summary>
		private void axWebBrowser1_DocumentComplete(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
		{
			if (this.pendingScrollX != -1 && this.pendingScrollY != -1)
			{
				this.ScrollTo(pendingScrollX, pendingScrollY);
				this.pendingScrollX = -1;
				this.pendingScrollY = -1;
			}
		}

		/// <summary>
		/// Toggles the side bar and keeps the splitter mode in step with it.
		/// </summary>
		private void sideBarSplitter_DoubleClick(object sender, System.EventArgs e)
		{
			if (this.sideBar.Visible)
			{
				this.sideBar.Visible = false;
				this.sideBarSplitter.Mode = HandleSplitterMode.Collapsed;
			}
			else
			{
				this.sideBar.Visible = true;
				this.sideBarSplitter.Mode = HandleSplitterMode.Expanded;
			}
		}

		private void toolBar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			if (e.Button == toolBarOpen)
			{
				this.Open();
			}
			else if (e.Button == toolBarSave)
			{
				this.Save();
			}
			else if (e.Button == toolBarSaveHtml)
			{
				this.SaveHtml();
			}
		}

		private void Open()
		{
			if (this.openFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					DataSet dataSet = new DataSet();
					// DTDs are rejected and no resolver is set, so no external entities are
					// fetched during reading; ReadSchema uses the schema that Save writes with the
					// data.
					XmlReaderSettings settings = new XmlReaderSettings();
					settings.DtdProcessing = DtdProcessing.Prohibit;
					settings.XmlResolver = null;
					using (Stream stream = new FileStream(this.openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
					using (XmlReader reader = XmlReader.Create(stream, settings))
					{
						dataSet.ReadXml(reader, XmlReadMode.ReadSchema);
					}

					this.ShowDataSet(dataSet);
				}
				catch (Exception exception)
				{
					// Any failure in reading or showing is traced and reported in one message box;
					// if reading failed, the current data set stays.
					Trace.WriteLine(exception.ToString());
					MessageBox.Show(this, "An error occurred while open results.", "Open Results", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}


		private void Save()
		{
			if (this.activeDataSet == null || this.activeRenderer == null)
			{
				return;
			}

			if (this.saveFileDialog.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					using (Stream stream = new FileStream(this.saveFileDialog.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						this.activeDataSet.WriteXml(stream, XmlWriteMode.WriteSchema);
					}
				}
				catch (Exception exception)
				{
					Trace.WriteLine(exception.ToString());
					MessageBox.Show(this, "An error occurred while saving results.", "Save Results", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		private void SaveHtml()
		{
			if (this.activeDataSet == null || this.activeRenderer == null)
			{
				return;
			}

			if (this.saveFileHtmlDialog.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					using (StreamWriter rawWriter = new StreamWriter(this.saveFileHtmlDialog.FileName, false, new UTF8Encoding(false, false)))
					{
						XmlWriter writer = new XmlTextWriter(rawWriter);
						// Renders the whole data set, unlike ShowTable, which renders one table;
						// the file is UTF-8 without a byte order mark.
						this.activeRenderer.Render(this.activeDataSet, writer);
						writer.Flush();
					}
				}
				catch (Exception exception)
				{
					Trace.WriteLine(exception.ToString());
					MessageBox.Show(this, "An error occurred while saving results.", "Save Results", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// Set while tocTree_AfterSelect shows a table, so selection changes made during that call
		/// are ignored.
		/// </summary>
		private bool suspendTocEvents = false;
		private void tocTree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			if (this.suspendTocEvents)
			{
				return;
			}

			try
			{
				this.suspendTocEvents = true;
				// The Tag is the table ID set by CreateTocNode; a null Tag blanks the page.
				string id = (string) e.Node.Tag;
				this.ShowTableByID(id);
			}
			finally
			{
				this.suspendTocEvents = false;
			}
		}
	}
}
