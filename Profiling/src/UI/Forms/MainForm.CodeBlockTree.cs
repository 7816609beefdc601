/*
 * Builds and drives the call-tree view of one profiled code event, reading the code and SQL
 * profiling stores on worker threads and handing every change to codeBlockTree through Invoke.
 * CreateCodeBlockTree builds the root through CreateCodeBlockNode. Each code node gets parameter
 * lines, sub-operation totals, a "Nested SQL" branch and a trailing "Loading..." placeholder.
 * codeBlockTree_AfterExpand later swaps the placeholders for real children on the thread pool.
 * Each node's Tag decides what the menu items, selection and double-click do: event objects lead
 * to the code or SQL grid and the stack trace pane, and strings lead to the clipboard, browsers,
 * grid filters or a message box. The TRACE define keeps this file's Trace.WriteLine calls compiled
 * in.
 */
#define TRACE

using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Brareza.Diagnostics.UI.Forms;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Profiling.Framework;
using Brareza.Profiling.Reporting;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.CodeProfiling;

namespace Brareza.Profiling.UI.Forms
{
    public partial class MainForm: System.Windows.Forms.Form
    {
        // this method has to be executed in a worker thread because it's doing a database query
        private void CreateNestedSqlSubTree(object state)
        {
            // Upper bound on the number of SQL children loaded under one Nested SQL node. Above
            // it, no rows are fetched and the placeholder explains why instead.
            const int MAX_NODES = 20000;

            TreeNode parentNode = null;
            TreeNode placeHolderNode = null;

            // get filters before taking locks to avoid clashes
            double tmin = -1;
            double tmax = -1;
            double tnmin = -1;
            double tnmax = -1;
            double dmin = -1;
            double dmax = -1;
            // A bound of -1 means no bound. An empty box keeps -1, and so does text that
            // double.Parse rejects, because the empty catch swallows the error. The bounds are
            // compared in milliseconds against T+, Tn+ and duration below.
            try { if (textTMin.Text.Length > 0) tmin = double.Parse(textTMin.Text); } catch { }
            try { if (textTMax.Text.Length > 0) tmax = double.Parse(textTMax.Text); } catch { }
            try { if (textTNMin.Text.Length > 0) tnmin = double.Parse(textTNMin.Text); } catch { }
            try { if (textTNMax.Text.Length > 0) tnmax = double.Parse(textTNMax.Text); } catch { }
            try { if (textDMin.Text.Length > 0) dmin = double.Parse(textDMin.Text); } catch { }
            try { if (textDMax.Text.Length > 0) dmax = double.Parse(textDMax.Text); } catch { }

            try
            {
                // state is { code event, Nested SQL node, placeholder node }, in that order, as
                // codeBlockTree_AfterExpand and CreateCodeBlockNode pass it. Any other shape
                // throws and is handled by the catch below.
                object[] objs = (object[]) state;

                SqlProfilerDataStore dstream = SqlProfilerService.PublishedService.DataStore;
                // Without a SQL store the method returns at once, and the placeholder keeps its
                // "Loading..." text.
                if (dstream == null)
                    return;

                CombinedCodeProfilingEvent codeEvent = (CombinedCodeProfilingEvent) objs[0];
                parentNode = (TreeNode) objs[1];
                placeHolderNode = (TreeNode) objs[2];

                // startTime anchors the T+ offsets. lastStartTime moves to the end of each SQL
                // statement so that Tn+ measures the gap since the previous one ended.
                DateTime startTime = codeEvent.StartTime;
                DateTime lastStartTime = codeEvent.StartTime;

                double totalTime = 0;
                int totalCount = 0;

                // check how many operations
                int count = dstream.CountChildren(codeEvent.EventID);
                // Only the count is queried here, so a very large result set is never fetched. The
                // placeholder stays in place with new text, and the parent keeps its "Nested SQL"
                // label without totals.
                if(count > MAX_NODES)
                {
                    SetTreeNodeTextDelegate setText = new SetTreeNodeTextDelegate(SetTreeNodeText);
                    if( gridFiltersItem.Visible )
                    {
                        codeBlockTree.Invoke(setText, new object[] { placeHolderNode, "Too many items to display. Double click to filter the grid." });
                        // codeBlockTree_DoubleClick recognises the "SetGridSqlFilter:" prefix,
                        // strips its 17 characters and applies the rest as the SQL grid filter.
                        // This lets the user reach these rows through the grid instead of the
                        // tree.
                        placeHolderNode.Tag = "SetGridSqlFilter:EntryID IN (SELECT SqlEntryID FROM Prf_SqlCodeRefs WHERE CodeEntryID='" + codeEvent.EventID.ToString() + "')";
                    }
                    else
                        codeBlockTree.Invoke(setText, new object[] { placeHolderNode, "Too many items to display." });
                }    
                else
                {
                    SqlProfilerData[] data = dstream.RetrieveChildren(codeEvent.EventID);

                    if(data != null)
                    {
                        ArrayList nodes = new ArrayList();

                        // totalCount includes rows grayed out by the filters below, because
                        // filtering only recolours them.
                        totalCount = data.Length;

                        for(int i = 0; i < data.Length; i++)
                        {
                            // Each child row is cast to CombinedSqlProfilingEvent. Any other type
                            // throws and ends in the catch with "Failed to build tree." on the
                            // placeholder.
                            CombinedSqlProfilingEvent sqlEvent = (CombinedSqlProfilingEvent) data[i];

                            totalTime += sqlEvent.Duration;

                            DateTime sqlStartTime = sqlEvent.StartTime;
                            // Example: the code event starts at 0 ms, the first SQL starts at 5 ms
                            // and lasts 12 ms, and the second starts at 20 ms. The first gets T+5
                            // and Tn+5; the second gets T+20 and Tn+3, because its gap is measured
                            // from the end of the first at 17 ms.
                            TimeSpan offset = sqlStartTime - startTime;
                            TimeSpan relOffset = sqlStartTime - lastStartTime;

						    double sql_duration = sqlEvent.Duration;

                            TreeNode sqlNode = CreateSqlCommandNode(sqlEvent, dstream, offset, relOffset);

                            // A row is grayed if it fails any bound that is set, and it is still
                            // added to the tree.
                            if(	(tmin >= 0 && offset.TotalMilliseconds < tmin) ||
						        (tmax >= 0 && offset.TotalMilliseconds > tmax) ||
						        (tnmin >= 0 && relOffset.TotalMilliseconds < tnmin) ||
						        (tnmax >= 0 && relOffset.TotalMilliseconds > tnmax) ||
						        (dmin >= 0 && sql_duration < dmin) ||
						        (dmax >= 0 && sql_duration > dmax))
						    {
							    sqlNode.ForeColor = Color.DarkGray;
						    };
  
                            nodes.Add(sqlNode);

                            // Duration is in milliseconds and one millisecond is 10000 ticks, so a
                            // 12.5 ms statement moves lastStartTime forward by 125000 ticks.
                            lastStartTime = sqlStartTime.AddTicks((long) (sqlEvent.Duration*10000));
                        }

                        // The batch insert is bracketed by BeginUpdate and EndUpdate so the tree
                        // redraws once. All three run on the UI thread through Invoke because this
                        // method runs on a worker thread.
                        if(nodes.Count > 0)
                        {
                            BeginUpdateTreeNodesDelegate beginUpdateTree = new BeginUpdateTreeNodesDelegate(codeBlockTree.BeginUpdate);
                            codeBlockTree.Invoke(beginUpdateTree);
                            AddRangeTreeNodeDelegate addRange = new AddRangeTreeNodeDelegate(parentNode.Nodes.AddRange);
                            codeBlockTree.Invoke(addRange, new object[] { (TreeNode[]) nodes.ToArray(typeof(TreeNode)) });
                            EndUpdateTreeNodesDelegate endUpdateTree = new EndUpdateTreeNodesDelegate(codeBlockTree.EndUpdate);
                            codeBlockTree.Invoke(endUpdateTree);

                            // highlight invalid sql
                            HighlightCodeBlockNodes();
                        }
                    }

                    // The placeholder is removed even when no rows came back. The parent then
                    // shows totals; for example, 12.34 ms over 3 statements reads "Nested SQL
                    // (0012.3 / 3)".
                    RemoveTreeNodeDelegate removeNode = new RemoveTreeNodeDelegate(parentNode.Nodes.Remove);
                    codeBlockTree.Invoke(removeNode, new object[] { placeHolderNode });

                    SetTreeNodeTextDelegate setText = new SetTreeNodeTextDelegate(SetTreeNodeText);
                    codeBlockTree.Invoke(setText, new object[] { parentNode, String.Format("Nested SQL ({0} / {1})", totalTime.ToString("0000.0"), totalCount) });
                }
            }
            catch (Exception e)
            {
                // whatever cause the exception, show something in the screen

                try
                {
                    // placeholderNode is still null if the failure happened before it was read
                    // from state, so only the trace line is written in that case.
                    if (placeHolderNode != null)
                    {
                        SetTreeNodeTextDelegate setText = new SetTreeNodeTextDelegate(SetTreeNodeText);
                        codeBlockTree.Invoke(setText, new object[] { placeHolderNode, "Failed to build tree." });
                    }
                }
                catch { }

                // Failures are only written to the trace output and are not rethrown, so the
                // thread-pool thread does not end with an unhandled exception.
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// The tooltip repeats the text so that long labels can be read in full.
        /// </summary>
        private void SetTreeNodeText(TreeNode node, string text)
        {
            node.Text = text;
            node.ToolTipText = text;
        }

        private void codeTraceZoomToItem_Click(object sender, System.EventArgs e)
        {
            TreeNode node = codeBlockTree.SelectedNode;
            if (node == null)
                return;

            // Only event nodes (ProfilerData tags) can be zoomed to; string and placeholder tags
            // do nothing here.
            ProfilerData data = node.Tag as ProfilerData;
            if(data != null)
                ZoomTo(data);
        }

        private void codeTraceItemBrowserItem_Click(object sender, EventArgs e)
        {
            TreeNode node = codeBlockTree.SelectedNode;
            if (node == null)
                return;

            string data = node.Tag as string;
            if (data != null)
            {
                try
                {
                    // The tag is a parameter line of the form "name: value (description)". The id
                    // is taken between the first ':' and the next '(', then trimmed: "id: abc
                    // (Foo)" yields "abc", and "id: abc" yields "abc" too.
                    int index = data.IndexOf(':');
                    if (index < 0)
                        return;

                    string oid;
                    int iOid = data.IndexOf('(', index);
                    if (iOid == -1)
                        oid = data.Substring(index + 1, data.Length - index - 1).Trim();
                    else
                        oid = data.Substring(index + 1, iOid - index - 1).Trim();

                    // Errors from parsing or from opening the browser are swallowed by the empty
                    // catch.
                    new ItemBrowser(oid).Show();
                }
                catch { }
            }
        }

        private void codeTraceWebBrowserItem_Click(object sender, System.EventArgs e)
        {
            TreeNode node = codeBlockTree.SelectedNode;
            if (node == null)
                return;

            string data = node.Tag as string;
            if(data != null)
            {
                try 
                {
                    int index = data.IndexOf(':');
                    if(index < 0)
                        return;

                    string url = data.Substring(index + 1).Trim();
                    // Internet Explorer exists only on Windows; elsewhere Debian's
                    // sensible-browser opens the user's browser.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                        Process.Start("sensible-browser", url);
                    else
                        Process.Start("iexplore.exe", url);
                }
                catch {}
            }
        }

		private void codeTraceClipboardItem_Click(object sender, System.EventArgs e)
		{
			TreeNode node = codeBlockTree.SelectedNode;
			if (node == null)
				return;
			try
			{
				// Parameter text is stored with the literal tokens [\r] and [\n] in place of line
				// breaks. They are turned back into real characters here so that the clipboard
				// receives the original multi-line value.
				string data = node.Tag as string;
                if (data != null)
				{
					// restore CRLF
					data = data.Replace(@"[\n]", "\n").Replace(@"[\r]", "\r");

					DataObject clipboardData = new DataObject();
					// Passing true lets the clipboard convert the Unicode text to other text
					// formats for programs that ask for them.
					clipboardData.SetData(DataFormats.UnicodeText, true, data);
					Clipboard.SetDataObject(clipboardData);
				}
			}
			catch { }
		}

        private void codeBlockTree_Click(object sender, System.EventArgs e)
        {
            // right click moves selection
			Point p = Control.MousePosition;
            // Control.MousePosition is in screen coordinates and is read when the event fires. It
            // is converted to tree coordinates before hit-testing, and a click on empty space
            // leaves the selection unchanged.
            p = (Point) codeBlockTree.PointToClient(p);

            TreeNode node = codeBlockTree.GetNodeAt(p);
            if (node != null)
                codeBlockTree.SelectedNode = node;
        }
        // this method has to be executed in a worker thread because it's doing a database query
        private void CreateCodeBlockTree(object state)
        {
            // The lock lets only one worker at a time rebuild the tree, so two rebuilds do not
            // interleave their clears and adds.
            lock(codeBlockTree)
            {
            ClearTreeNodesDelegate clearSql = new ClearTreeNodesDelegate(codeBlockTree.Nodes.Clear);
            // The tree is cleared before the slow store queries start, so the old tree is gone
            // while the new one loads. If the store is missing or building fails, the tree stays
            // empty.
            codeBlockTree.Invoke(clearSql);

            TreeNode tn = null;

            try
            {
                object[] objs = (object[]) state;
                CodeProfilerDataStore cstream = CodeProfilerService.PublishedService.DataStore;
                if (cstream == null)
                    return;

                CombinedCodeProfilingEvent data = (CombinedCodeProfilingEvent) objs[0];
                // CreateCodeBlockNode may load the nested SQL synchronously, so the database
                // queries happen on this worker thread, still inside the lock.
                tn = CreateCodeBlockNode(data, cstream, null);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                return;
            }

            // The second clear happens just before the root is inserted, so the new root becomes
            // the only top-level node.
            codeBlockTree.Invoke(clearSql);

            if(tn != null)
            {
                // The root is expanded before it is inserted, so it shows its first level of
                // children once it appears in the tree.
                tn.Expand();

                BeginUpdateTreeNodesDelegate beginUpdateTree = new BeginUpdateTreeNodesDelegate(codeBlockTree.BeginUpdate);
                codeBlockTree.Invoke(beginUpdateTree);
                AddTreeNodeDelegate addNode = new AddTreeNodeDelegate(codeBlockTree.Nodes.Add);
                codeBlockTree.Invoke(addNode, new object[] { tn });
                EndUpdateTreeNodesDelegate endUpdateTree = new EndUpdateTreeNodesDelegate(codeBlockTree.EndUpdate);
                codeBlockTree.Invoke(endUpdateTree);

                // highlight invalid sql
                HighlightCodeBlockNodes();
            }
        }
        }


        /// <summary>
        /// TimeSpan.MinValue means "no offset" for either argument, and that part is left out of
        /// the label. Negative offsets, such as when a statement starts before the previous one
        /// ended, are clamped to zero.
        /// </summary>
        private TreeNode CreateSqlCommandNode(CombinedSqlProfilingEvent data, SqlProfilerDataStore dataStore, TimeSpan timeOffset, TimeSpan relativeTimeOffset)
        {
            if (relativeTimeOffset != TimeSpan.MinValue && relativeTimeOffset < TimeSpan.Zero)
                relativeTimeOffset = TimeSpan.Zero;

            if (timeOffset != TimeSpan.MinValue && timeOffset < TimeSpan.Zero)
                timeOffset = TimeSpan.Zero;

            // Only the first line of the command text is shown in the label. The full event stays
            // reachable through the node's Tag.
            string text = data.CommandText.Trim();

            // trunate at first carriage return
            int index = text.IndexOf('\n');
            if (index >= 0)
                text = text.Substring(0, index);

            string offsetText;
            if (timeOffset != TimeSpan.MinValue)
                offsetText = "T+" + timeOffset.TotalMilliseconds.ToString("0000.0") + ", ";
            else
                offsetText = String.Empty;

            string relOffsetText;
            if (relativeTimeOffset != TimeSpan.MinValue)
                relOffsetText = "Tn+" + relativeTimeOffset.TotalMilliseconds.ToString("0000.0") + ", ";
            else
                relOffsetText = String.Empty;

            // Example: T+5 ms, Tn+3 ms, a 12.5 ms duration and the command "SELECT *\nFROM t" give
            // the label "(T+0005.0, Tn+0003.0, 0012.5) SELECT *".
            TreeNode node1 = new TreeNode("(" + offsetText + relOffsetText + data.Duration.ToString("0000.0") + ") " + text, (int) ProfilerData.UnitType.Sql, (int) ProfilerData.UnitType.Sql);
            if (data.IsError)
                node1.ForeColor = Color.Red;

            // The Tag holds the SQL event itself. codeBlockTree_AfterSelect uses it to show the
            // stack trace, and ZoomTo uses its OperationID.
            node1.Tag = data;

            return node1;
        }

        /// <summary>
        /// Builds the node for one code event: a heading such as "Category\SubCategory : T+...,
        /// Tn+..., duration", children for the event ID, parameter lines and sub-operations, an
        /// optional Nested SQL branch, and a trailing placeholder that codeBlockTree_AfterExpand
        /// uses to load nested code.
        /// </summary>
        private TreeNode CreateCodeBlockNode(CombinedCodeProfilingEvent data, CodeProfilerDataStore dataStore, CombinedCodeProfilingEvent prevData)
        {
            // calc expensive strings here
            StringBuilder text = new StringBuilder();
            if (data.Category != null && data.Category.Length > 0)
            {
                if (text.Length > 0)
                    text.Append(@"\");

                text.Append(data.Category);
            }

            if (data.SubCategory != null && data.SubCategory.Length > 0)
            {
                if (text.Length > 0)
                    text.Append(@"\");

                text.Append(data.SubCategory);
            }

            // Events with Category "Log" and a SubCategory starting with "Report" are treated as
            // log entries. They skip GUID resolution and nested SQL, take their heading suffix
            // from the message parameter, and are coloured by report level.
            bool isLog = (data.Category != null && data.SubCategory != null && data.Category == "Log" && data.SubCategory.StartsWith("Report"));

            text.Append(" : ");

            CombinedCodeProfilingEvent parentData = null;
            try
            {
				// The parent is fetched only when a parent ID is set. A lookup failure is
				// swallowed, and the heading then carries no T+ part.
				if (data.ParentEventID != Guid.Empty)
					parentData = dataStore.RetrieveParent(data.EventID) as CombinedCodeProfilingEvent;
            }
            catch { }

            if (parentData != null)
                text.Append("T+" + data.StartTime.Subtract(parentData.StartTime).TotalMilliseconds.ToString("0000.0") + ", ");

            // With a previous sibling, Tn+ is the gap after that sibling ended: a sibling starting
            // at 100 ms and lasting 30 ms followed by this event at 140 ms gives Tn+0010.0.
            // Without one, Tn+ falls back to the offset from the parent, the same value as T+.
            if (prevData != null)
                text.Append("Tn+" + (data.StartTime.Subtract(prevData.StartTime).TotalMilliseconds - prevData.Duration).ToString("0000.0") + ", ");
            else if (parentData != null)
                text.Append("Tn+" + data.StartTime.Subtract(parentData.StartTime).TotalMilliseconds.ToString("0000.0") + ", ");

            text.Append(data.Duration.ToString("0000.0"));

            TreeNode node1 = new TreeNode(text.ToString(), (int) ProfilerData.UnitType.Code, (int) ProfilerData.UnitType.Code);
            node1.Tag = data;

            string extraText = null;

            // add ID
            TreeNode eventIDNode = null;
            // The event ID row is added only while the grid filters form is visible. Its tag is
            // its own text, so double-clicking shows it and the clipboard item copies it.
            if(gridFiltersForm != null && gridFiltersForm.Visible)
            {
                string s = "eventID : " + data.EventID;
                eventIDNode = new TreeNode(s, (int) ProfilerData.UnitType.Parameter, (int) ProfilerData.UnitType.Parameter);
                eventIDNode.Tag = s;
                eventIDNode.ForeColor = Color.Gray;
                node1.Nodes.Add(eventIDNode);
            }

            bool error = false;

            // Parameters arrive as one block of text, and each non-blank trimmed line becomes one
            // parameter entry.
            string[] lines = data.Parameters.Replace(Environment.NewLine, "\n").Split('\n');
            foreach (string l in lines)
            {
                string line = l.Trim();
                if (line.Length > 0)
                {
                    if (!isLog)
                    {
                        // Every worker thread shares guidRegexAsync, so matching and GUID
                        // resolution run under its lock one thread at a time.
                        lock(guidRegexAsync)
                        { 
                            // do an event resolution in event text:
                            try
                            {
                                StringBuilder description = null;

                                for (Match match = guidRegexAsync.Match(line); match != null && match.Success; match = match.NextMatch())
                                {
                                    if (description == null)
                                        description = new StringBuilder();
                                    else
                                        description.Append(", ");

                                    // Each match is parsed as a Guid and described through
                                    // GetGuidDescription. A value the Guid constructor rejects
                                    // throws, and the catch then skips the rest of that line's
                                    // resolution.
                                    Guid guid = new Guid(match.Value);

                                    string guidDescription = GetGuidDescription(guid);

                                    description.Append(guidDescription);
                                }

                                // The heading gets the GUID descriptions only when exactly one
                                // parameter line contained GUIDs. A second such line sets
                                // extraText to empty, so nothing is appended to the heading.
                                if (description != null)
                                {
                                    // if multiple guids on same line, don't resolve
                                    if (extraText == null)
                                        extraText = description.ToString();
                                    else
                                        extraText = String.Empty;

                                    line += " (" + description.ToString() + ")";
                                }
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(e.ToString());
                            }

                        }
                    }

                    // For log entries, the text after "message: " (9 characters) becomes the
                    // heading suffix. [\n] becomes a space so the suffix stays on one line, and a
                    // later message line replaces an earlier one.
                    if (isLog && line.StartsWith("message: "))
                    {
                        // improve log event text (remove one extra space for report namespace upper collapse)
                        extraText = line.Substring(9).Replace(@"[\r]", String.Empty).Replace(@"[\n]", " ");
                    }

                    // The stored tokens are turned back into line breaks for display, so one
                    // parameter value can span several child nodes.
                    string lineRestored = line.Replace(@"[\r]", String.Empty).Replace(@"[\n]", "\n");

                    string[] parameterLines = lineRestored.Split('\n');
                    for (int i = 0; i < parameterLines.Length; i++)
                    {
                        string pl = parameterLines[i];

                        // The first physical line gets the Parameter icon and any continuation
                        // lines get ParameterMultiline, so the user can see which rows belong to
                        // one value.
                        int type = (i == 0) ? (int) ProfilerData.UnitType.Parameter : (int) ProfilerData.UnitType.ParameterMultiline;
                        TreeNode paramNode = new TreeNode(pl, type, type);
                        // Every child of a value carries the full escaped line, so the clipboard
                        // and the double-click box show the whole value whichever row was clicked.
                        paramNode.Tag = line; // not restored

                        // highlight exception data
                        if (line.StartsWith("exceptionCode: "))
                        {
                            paramNode.ForeColor = Color.Red;
                            // error is applied to the heading only at the end, so an exception
                            // line turns the heading red even on a log entry with a level colour.
                            error = true;
                        }

                        node1.Nodes.Add(paramNode);
                    }
                }
            }

            if(extraText != null && extraText.Length > 0)
                node1.Text += " (" + extraText + ")";

            double sqlTime = 0;
            int sqlCount = 0;

            // Each sub-operation with a non-empty name becomes a "name : time / count" child, for
            // example "ExecuteReader : 0042.0 / 7". Its Tag is the code event, so double-clicking
            // it zooms to the code row.
            foreach (DictionaryEntry kvp in data.Durations)
            {
                string subOperation = kvp.Key.ToString();
                if (subOperation.Length > 0)
                {
                    SubOperationData dur = (SubOperationData)kvp.Value;

                    double time = dur.OperationDuration;
                    int count = dur.OperationCount;

                    string name = String.Format(@"{0} : {1} / {2}", subOperation, time.ToString("0000.0"), count);

                    TreeNode node2 = new TreeNode(name, (int) ProfilerData.UnitType.Sql, (int) ProfilerData.UnitType.Sql);
                    node2.Tag = data;
                    node1.Nodes.Add(node2);

                    // Only these three command calls count toward the SQL totals that decide below
                    // whether nested SQL loads right away.
                    if (subOperation == "ExecuteReader" || subOperation == "ExecuteScalar" || subOperation == "ExecuteNonQuery")
                    {
                        sqlTime += dur.OperationDuration;
                        sqlCount += dur.OperationCount;
                    }
                }
            }

            if (!isLog)
            {
                // find nested sql
                try
                {
                    // The Nested SQL node carries the code event as its Tag.
                    // codeBlockTree_AfterExpand passes that Tag to CreateNestedSqlSubTree as the
                    // event whose SQL children are fetched.
                    TreeNode treeSql = new TreeNode("Nested SQL", (int) ProfilerData.UnitType.Code, (int) ProfilerData.UnitType.Code);
                    treeSql.Tag = data;
                    node1.Nodes.Add(treeSql);

                    TreeNode placeHolder = new TreeNode("Loading...", (int) ProfilerData.UnitType.Code, (int) ProfilerData.UnitType.Code);
                    // This tag tells codeBlockTree_AfterExpand to load nested SQL. The placeholder
                    // must be the last child of the Nested SQL node, because that is the only
                    // child the expand handler checks.
                    placeHolder.Tag = "NestedSQLPlaceHolder";
                    treeSql.Nodes.Add(placeHolder);

                    // If we have only few operations show those, otherwise leave for explode/expand
             
                    if ( (sqlTime < 1000.0 && sqlCount < 200) || sqlCount < 20 ) 
                    {
                        // SQL loads right away when it is cheap: under 1000 ms and under 200
                        // statements, or under 20 statements whatever their time. For example, 10
                        // statements taking 5000 ms load now, while 50 statements taking 3000 ms
                        // wait for expansion. The load runs synchronously on the calling thread.
                        CreateNestedSqlSubTree(new object[] { data, treeSql, placeHolder });
                        // After an immediate load, the branch is left empty when the store
                        // returned no rows, because the placeholder was removed. The empty branch
                        // is dropped. If the load failed or hit MAX_NODES, the placeholder remains
                        // and the branch stays.
                        if (treeSql.Nodes.Count == 0)
                            node1.Nodes.Remove(treeSql);
                    }
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e.ToString());
                }
            }
            else
            {
                // The log level sets the heading colour: errors are red, warnings blue, and
                // information, trace and profile entries a very light shade of the normal text
                // colour.
                switch (data.SubCategory)
                {
                    case "ReportError":
                        node1.ForeColor = Color.Red;
                        break;

                    case "ReportWarning":
                        node1.ForeColor = Color.Blue;
                        break;

                    case "ReportInformation":
                        node1.ForeColor = ControlPaint.LightLight(SystemColors.ControlText);
                        break;

                    case "ReportTrace":
                        node1.ForeColor = ControlPaint.LightLight(SystemColors.ControlText);
                        break;

                    case "ReportProfile":
                        node1.ForeColor = ControlPaint.LightLight(SystemColors.ControlText);
                        break;
                }
            }
 
            if(error)
                node1.ForeColor = Color.Red;

            // add a dummy node so expansion buton is displayed
            try
            {
                // The trailing placeholder gives every code node an expand button. It is added
                // last because codeBlockTree_AfterExpand checks only the last child for a
                // placeholder tag.
                TreeNode treeCode = new TreeNode("Loading...", (int) ProfilerData.UnitType.Code, (int) ProfilerData.UnitType.Code);
                treeCode.Tag = "NestedCodePlaceHolder";
                node1.Nodes.Add(treeCode);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }

            return node1;
        }

        internal void ZoomToSql(Guid id)
        {
            try
            {
                // go to the row in the grid (AFTER the transformation)
                SqlProfilerDataStore dstream = SqlProfilerService.PublishedService.DataStore;
                if (dstream == null)
                    return;

                // The store index is converted through the active SQL transform, if any, into a
                // row of the displayed grid. A negative result means the operation has no visible
                // row, and nothing happens.
                int index = dstream.OperationIDToIndex(id);
                if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
                    index = ProfilerApplication.CurrentApplication.UIModule.SqlTransform.ReverseMap(index);

                if (index >= 0)
                {
                    gridTabs.SelectedTab = tabSql;
                    SetPosition(index + 1, gridSql);
                }
            }
            catch { }
        }

        internal void ZoomToCode(Guid id)
        {
            try
            {
                // go to the row in the grid (AFTER the transformation)
                CodeProfilerDataStore dstream = CodeProfilerService.PublishedService.DataStore;
                if (dstream == null)
                    return;

                // The code grid uses the same mapping as ZoomToSql, through the code transform and
                // EventIDToIndex.
                int index = dstream.EventIDToIndex(id);
                if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
                    index = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ReverseMap(index);

                if (index >= 0)
                {
                    gridTabs.SelectedTab = tabCode;
                    SetPosition(index + 1, gridCode);
                }
            }
            catch { }
        }

        private void ZoomTo(ProfilerData data)
        {
            // The target is chosen from the currently selected node's Tag: a SQL event goes to the
            // SQL grid by OperationID, and a code event goes to the code grid by EventID.
            TreeNode node = codeBlockTree.SelectedNode;
            if (node == null)
                return;

            // zoom to sql stm
            CombinedSqlProfilingEvent evtSql = node.Tag as CombinedSqlProfilingEvent;
            if (evtSql != null)
                ZoomToSql(evtSql.OperationID);

            // zoom to code stm
            CombinedCodeProfilingEvent evtCode = node.Tag as CombinedCodeProfilingEvent;
            if (evtCode != null)
                ZoomToCode(evtCode.EventID);
        }

        private void codeBlockTree_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                // The hit-test uses the cursor position at the time of the double-click, converted
                // from screen to tree coordinates.
                Point p = codeBlockTree.PointToClient(Control.MousePosition);
                TreeNode node = codeBlockTree.GetNodeAt(p.X, p.Y);
                if (node == null)
                    return;

                // show object if it's a code statement
                ProfilerData c2 = node.Tag as ProfilerData;
                if(c2 != null)
                {
                    ZoomTo(c2);
                    return;
                }

                // show parameter in a message box

                string value = node.Tag as string;
                if (value != null)
                {
                    // Placeholders are ignored here, because their content loads through expansion
                    // rather than double-click.
                    switch (value)
                    {
                        // show nested sql
                        case "NestedSQLPlaceHolder":
                            return;

                        // show nested code
                        case "NestedCodePlaceHolder":
                            return;
                    }

                    // apply code filter
                    if (value.StartsWith("SetGridCodeFilter:"))
                    {
                        // 18 is the length of "SetGridCodeFilter:", and 17 below is the length of
                        // "SetGridSqlFilter:". What remains is the filter expression, and the
                        // matching grid tab is brought to the front.
                        SetCodeFilter(value.Substring(18));
                        gridTabs.SelectedTab = tabCode;
                    }
                    // apply sql filter
                    else if (value.StartsWith("SetGridSqlFilter:"))
                    {
                        SetSqlFilter(value.Substring(17));
                        gridTabs.SelectedTab = tabSql;
                    }
                    else
                    {
                        // Any other string tag is shown as a parameter, with the [\r] and [\n]
                        // tokens turned back into real line breaks.
                        MessageBox.Show(this, value.Replace(@"[\r]", "\r").Replace(@"[\n]", "\n"), "Parameter", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void codeBlockTree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            TreeNode node = e.Node;
            // Nodes without a Tag, such as the Nested SQL label after loading, leave the stack
            // trace and the menu items as they were.
            if (node == null || node.Tag == null)
                return;

            try
            {
                CombinedCodeProfilingEvent ccpe = node.Tag as CombinedCodeProfilingEvent;
                if (ccpe != null)
                {
                    SetStackTraceText(ccpe.StackTrace);
                    // Event nodes can only be zoomed to. Copying, item browsing and opening in a
                    // browser apply only to string-tagged parameter nodes.
                    codeTraceClipboardItem.Enabled = false;
                    codeTraceItemBrowserItem.Enabled = false;
                    codeTraceWebBrowserItem.Enabled = false;
                    codeTraceZoomToItem.Enabled = true;
                }
                else
                {
                    CombinedSqlProfilingEvent csqe = node.Tag as CombinedSqlProfilingEvent;
                    if (csqe != null)
                    {
                        SetStackTraceText(csqe.StackTrace);
                        codeTraceClipboardItem.Enabled = false;
                        codeTraceItemBrowserItem.Enabled = false;
                        codeTraceWebBrowserItem.Enabled = false;
                        codeTraceZoomToItem.Enabled = true;
                    }
                    else
                    {
                        string str = node.Tag as string;
                        if (str != null)
                        {
                            codeTraceClipboardItem.Enabled = true;
                            codeTraceWebBrowserItem.Enabled = true;
                            codeTraceZoomToItem.Enabled = false;
                            // The item browser is enabled only when both the code store and the
                            // SQL store are SQL Server stores.
                            if (!(ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore is SqlServerDataStoreCode) || !(ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore is SqlServerDataStoreSql))
                                codeTraceItemBrowserItem.Enabled = false;
                            else
                                codeTraceItemBrowserItem.Enabled = true;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void codeBlockTree_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            TreeNode codeNode = e.Node;
            if (codeNode == null || codeNode.Tag == null)
                return;

            if (codeNode.Nodes.Count == 0)
                return;

            // Only the last child is checked, which is why CreateCodeBlockNode adds the
            // placeholders last.
            TreeNode placeholderNode = codeNode.Nodes[codeNode.Nodes.Count - 1];
            string s = placeholderNode.Tag as string;

            if (s == null)
                return;

            switch (s)
            {
                case "NestedSQLPlaceHolder":
                    // The tag is cleared before queuing so that collapsing and expanding again
                    // while the load runs does not queue a second load.
                    placeholderNode.Tag = null;
                    // The array order matches what CreateNestedSqlSubTree reads: the event (this
                    // node's Tag), the node that receives the children, and the placeholder to
                    // remove.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CreateNestedSqlSubTree), new object[] { codeNode.Tag, codeNode, placeholderNode });
                    break;

                case "NestedCodePlaceHolder":
                    placeholderNode.Tag = null;
                    ThreadPool.QueueUserWorkItem(new WaitCallback(CreateCodeBlockSubTree), new object[] { codeNode.Tag, codeNode, placeholderNode });
                    break;
            }
        }

        private void EditGCFilters()
        {
            Project store = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;

            // A null result from the dialog leaves the filters unchanged. Otherwise the project is
            // updated, listeners are notified and the display is refreshed.
            string[] filters = FiltersForm.ViewFilters(this, store.GCTraceFilters);
            if(filters != null)
            {
                store.GCTraceFilters = filters;
                ProfilerApplication.CurrentApplication.ProfilerModule.NotifyGCFiltersChanged();
                UpdateDisplay();
            }
        }

        private void EditSqlFilters()
        {
            Project store = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;

            string[] filters = FiltersForm.ViewFilters(this, store.SqlTraceFilters);
            if(filters != null)
            {
                store.SqlTraceFilters = filters;
                ProfilerApplication.CurrentApplication.ProfilerModule.NotifySqlFiltersChanged();
                UpdateDisplay();
            }
        }

        private void EditBasicSqlFilters()
        {
            Project store = ProfilerApplication.CurrentApplication.ProfilerModule.ActiveProject;

            string substring = store.SqlTraceSubstringFilter;
            double duration = store.SqlTraceDurationFilter;
            bool applyFilters = store.SqlTraceApplyFilters;
            bool captureNestedSql = store.SqlTraceNestedSqlFilter;
            bool captureOnlyErrors = store.SqlTraceCaptureOnlyErrors;
            // The five settings are edited in place through ref parameters and compared with the
            // stored values. The project is written, listeners are notified and the display
            // refreshes only when at least one of them changed.
            BasicFiltersForm.ViewFilters(this, ref substring, ref duration, ref applyFilters, ref captureNestedSql, ref captureOnlyErrors);
            if (substring != store.SqlTraceSubstringFilter || duration != store.SqlTraceDurationFilter || applyFilters != store.SqlTraceApplyFilters || captureNestedSql != store.SqlTraceNestedSqlFilter || captureOnlyErrors != store.SqlTraceCaptureOnlyErrors)
            {
                store.SqlTraceSubstringFilter = substring;
                store.SqlTraceDurationFilter = duration;
                store.SqlTraceApplyFilters = applyFilters;
                store.SqlTraceNestedSqlFilter = captureNestedSql;
                store.SqlTraceCaptureOnlyErrors = captureOnlyErrors;
                ProfilerApplication.CurrentApplication.ProfilerModule.NotifySqlFiltersChanged();
                UpdateDisplay();
            }
        }
    }
}
