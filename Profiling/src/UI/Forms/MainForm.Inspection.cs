/*
 * Shows inspection views for captured profiling data and keeps the navigation controls in step
 * with them. For GUID lookup, AsyncGuidLookup runs on a worker thread and fills a Hashtable of
 * descriptions. It then posts EndGuidLookup to the UI thread, which rebuilds sqlText; the
 * pendingGuidLookup field makes sure only the newest lookup is applied. A captured GC send event
 * is shown in reflectionTree as a tree that loads lazily: placeholder "Loading..." children mark
 * unloaded nodes, and their Tag holds what InspectObject expands on first open. Byte payloads are
 * deserialized in a separate AppDomain held in inspectDomain, which InspectMessage unloads for
 * each new message. Grid navigation and code-block subtree building look up the code store on
 * thread-pool threads and marshal control changes back with Invoke.
 */
using System;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using System.Runtime.Remoting;
using System.Threading;
using System.Net.NetworkInformation;
using System.Management;
using System.Text.RegularExpressions;
using C = System.Configuration.ConfigurationSettings;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using Brareza.Profiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Reporting;
using Brareza.Diagnostics;
using Brareza.Diagnostics.Support;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Diagnostics.UI.Forms;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Runs on the UI thread through BeginInvoke from AsyncGuidLookup. It appends the tokens in
        /// splits to the emptied sqlText in their original order. GUID tokens that have a useful
        /// description go in through InsertLink, and all other non-empty tokens go in as plain
        /// text.
        /// </summary>
        private void EndGuidLookup(string text, string[] splits, ArrayList guids, Hashtable guidDescriptions)
        {
            // pendingGuidLookup no longer matches when a newer lookup has started, so this older
            // result is dropped without touching the text box.
            if (pendingGuidLookup != text) return;
            sqlText.Text = string.Empty;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < splits.Length; i++)
            {
                string split = splits[i];
                // The Guid constructor throws on a token it cannot parse, and the catch below then
                // falls back to plain text.
                if (guidRegex.IsMatch(split))
                {
                    try
                    {
                        Guid resultGuid = new Guid(split);
                        // The Hashtable indexer returns null for a GUID with no entry, which takes
                        // the plain-text branch.
                        string description = (string)guidDescriptions[resultGuid];
                        // A description equal to the GUID's own string adds nothing, so such a
                        // token is shown as written.
                        if (description != null && description != resultGuid.ToString())
                        {
                            sqlText.InsertLink(description, split, sqlText.TextLength);
                            builder.Append(description);
                        }
                        else
                        {
                            // An empty selection at the end of the text, replaced through
                            // SelectedText, appends the token.
                            sqlText.Select(sqlText.TextLength, 0);
                            sqlText.SelectedText = split;
                            builder.Append(split);
                        }
                    }
                    catch
                    {
                        // Empty tokens are skipped here and in the non-GUID branch, so they add
                        // nothing to the box or the builder.
                        if (split.Length > 0)
                        {
                            sqlText.Select(sqlText.TextLength, 0);
                            sqlText.SelectedText = split;
                            builder.Append(split);
                        }
                    }
                }
                else
                {
                    if (split.Length > 0)
                    {
                        sqlText.Select(sqlText.TextLength, 0);
                        sqlText.SelectedText = split;
                        builder.Append(split);
                    }
                }
            }
            // The builder holds the same token sequence as the box, with each linked GUID replaced
            // by its description.
            sqlText.SetPlainText(builder.ToString());
            sqlText.Select(0, 0);
            // Clearing the marker means no lookup is pending; a later call with the same text
            // would also be ignored until a new lookup sets it again.
            pendingGuidLookup = null;
        }

        /// <summary>
        /// The state must be object[] { text, splits, guids, guidDescriptions } in exactly this
        /// order, and the same array layout is passed on to EndGuidLookup.
        /// </summary>
        private void AsyncGuidLookup(object state)
        {
            object[] args = (object[])state;
            string text = (string)args[0];
            string[] splits = (string[])args[1];
            ArrayList guids = (ArrayList)args[2];
            Hashtable guidDescriptions = (Hashtable)args[3];

            // The table is cleared first so descriptions from an earlier lookup that shared this
            // table are not shown again.
            guidDescriptions.Clear();
            try
            {
                // An exception ends the loop, but GUIDs already described keep their entries; the
                // rest stay plain text.
                foreach (Guid guid in guids)
                {
                    guidDescriptions[guid] = GetGuidDescription(guid);
                }
            }
            catch (Exception e)
            {
                // The GUIDs without a description stay plain text.
                Trace.WriteLine(e.ToString());
            }
            // BeginInvoke queues EndGuidLookup on the form's thread without waiting, so this
            // worker never touches sqlText itself.
            this.BeginInvoke(new EndGuidLookupDelegate(EndGuidLookup), new object[] {text, splits, guids, guidDescriptions});
        }

        /// <summary>
        /// Joins the names from DBSupport.GetGuidNames with ", ". The GUID is appended in
        /// parentheses unless the joined names already equal its string. Example: names "Order" and
        /// "Invoice" give "Order, Invoice (&lt;guid&gt;)", and no names give " (&lt;guid&gt;)" with
        /// a leading space.
        /// </summary>
        private string GetGuidDescription(Guid guid)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string annotation in DBSupport.GetGuidNames(guid))
            {
                if (sb.Length > 0)
                {
                    sb.Append(", ");
                }
                sb.Append(annotation);
            }
            string s = guid.ToString();
            if (s != sb.ToString())
            {
                sb.Append(" (");
                sb.Append(s);
                sb.Append(")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// CreateTreeNode sets ToolTipText to the node text, and InspectObject updates both
        /// together, so the full label is copied even when the tree shows it cut off.
        /// </summary>
        private void copyToClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            TreeNode selected = reflectionTree.SelectedNode;
            if (selected != null)
            {
                Clipboard.SetText(selected.ToolTipText, TextDataFormat.Text);
            }
        }

        /// <summary>
        /// The tree is cleared only when no GC store exists. When the selected ID is not found, or
        /// is not a CombinedGCProfilingEvent, the tree keeps its previous content.
        /// </summary>
        private void InspectCurrentMessage()
        {
            GCProfilerDataStore store = ProfilerApplication.CurrentApplication.ProfilerModule.GCStore;
            if (store != null)
            {
                CombinedGCProfilingEvent gce = store.Retrieve(selectedGCEventID) as CombinedGCProfilingEvent;
                if (gce != null)
                {
                    InspectMessage(gce);
                    return;
                }
            }
            else
            {
                reflectionTree.Nodes.Clear();
            }
        }

        private TreeNode CreateTreeNode(string text, int imageIndex, int selectedImageIndex)
        {
            return CreateTreeNode(text, imageIndex, selectedImageIndex, false);
        }

        /// <summary>
        /// A loading node gets exactly one "Loading..." child so it shows an expand glyph.
        /// InspectObject fills the node only while that single placeholder is present, so the text
        /// must match in both places.
        /// </summary>
        private TreeNode CreateTreeNode(string text, int imageIndex, int selectedImageIndex, bool isLoading)
        {
            TreeNode node = new TreeNode(text, imageIndex, selectedImageIndex);
            node.ToolTipText = text;
            if (isLoading)
            {
                TreeNode load = new TreeNode("Loading...", 30, 30);
                node.Nodes.Add(load);
            }
            return node;
        }

        /// <summary>
        /// Rebuilds reflectionTree for one message. Any deserialization domain from the previous
        /// message is unloaded first, and Deserialize creates a fresh one on demand. The headers
        /// and message nodes load lazily from their Tag.
        /// </summary>
        private void InspectMessage(CombinedGCProfilingEvent e)
        {
            if (inspectDomain != null)
            {
                AppDomain.Unload(inspectDomain);
                inspectDomain = null;
            }
            reflectionTree.Nodes.Clear();
            TreeNode node;
            
            if (e.SendEvent == null)
            {
                node = CreateTreeNode("No send event available.", 11, 11);
            }
            else
            {
                // The send time is converted to local time and formatted day-month-year with
                // milliseconds, for example 05-03-2024 14:07:09.123.
                node = CreateTreeNode(string.Format("{0} : {1}", e.SendEvent.Designation, e.SendEvent.SendTime.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.fff")), 11, 11);
                node.Nodes.Add(CreateTreeNode(string.Format("Channel: {0}", e.SendEvent.Channel), 31, 31));
                node.Nodes.Add(CreateTreeNode(string.Format("Message Type: {0}", e.SendEvent.Designation), 31, 31));
                node.Nodes.Add(CreateTreeNode(string.Format("Sender: {0}", e.SendEvent.Sender), 31, 31));
                node.Nodes.Add(CreateTreeNode(string.Format("Sender Process Name: {0}", e.SendEvent.SenderProcessName), 31, 31));
                node.Nodes.Add(CreateTreeNode(string.Format("Send Time: {0}", e.SendEvent.SendTime.ToLocalTime().ToString("dd-MM-yyyy HH:mm:ss.fff")), 31, 31));
                node.Nodes.Add(CreateTreeNode(string.Format("Recipients: {0}", string.Join(", ", e.SendEvent.Destination)), 31, 31));

                TreeNode headers = CreateTreeNode("Message Headers", 15, 15, true);
                // On first expand, InspectObject handles these headers through its
                // IDictionary<string, string> branch.
                headers.Tag = e.SendEvent.Headers;
                node.Nodes.Add(headers);

                // A null or empty UserData array gets no Message node; otherwise the bytes are
                // deserialized when the node is first expanded.
                if (e.SendEvent.UserData != null && e.SendEvent.UserData.Length > 0)
                {
                    TreeNode items = CreateTreeNode("Message", 15, 15, true);
                    items.Tag = e.SendEvent.UserData;
                    node.Nodes.Add(items);
                }
            }

            reflectionTree.Nodes.Add(node);
        }

        /// <summary>
        /// Adds up to 10 array items starting at offset, followed by a lazy "More..." node for the
        /// rest. Example: length 25 gives items 0–9 and "More... (15)" tagged (array, 10).
        /// Expanding that adds items 10–19 under the More node, plus "More... (5)" tagged (array,
        /// 20).
        /// </summary>
        private void AddArrayToNode(TreeNode parent, DeserializedMember array, int offset)
        {
            int len = array.MemberValue.ArrayLength;
            int max = 0;

            max = offset;
            for (; max < Math.Min(len, offset + 10); max++)
            {
                TreeNode child;
                DeserializedMember itemMember = array.MemberValue.GetArrayItem(max);
                DeserializedInstance itemValue = itemMember.MemberValue;

                // Basic values and enums are shown inline. Any other item becomes a lazy node
                // tagged with its member, which InspectObject expands through the
                // DeserializedMember branch.
                if (itemValue.IsBasicType)
                {
                    string value = (!itemValue.IsNull ? Convert.ToString(itemValue.Instance) : NullString);
                    child = CreateTreeNode(string.Format("[{0}]: {1}", max, value), 31, 31);
                }
                else if (itemValue.IsEnum)
                {
                    string enumName;
                    object enumValue;

                    itemValue.GetEnumValue(out enumName, out enumValue);

                    child = CreateTreeNode(string.Format("[{0}]: {1} / {2}", max, enumName, Convert.ToString(enumValue)), 31, 31);
                }
                else
                {
                    child = CreateTreeNode(string.Format("[{0}]", max), 31, 31, true);
                    child.Tag = itemMember;
                }

                parent.Nodes.Add(child);
            }
            // After the loop, max is the first index not shown, so the remaining count is len -
            // max.
            if (max < len)
            {
                TreeNode child = CreateTreeNode(string.Format("More... ({0})", len - max), 31, 31, true);
                child.Tag = new KeyValuePair<DeserializedMember, int> (array, max);
                parent.Nodes.Add(child);
            }
        }

        /// <summary>
        /// Fills a node with an object's members. A non-null DebuggerTypeProxy comes first, then
        /// private members grouped under a "Private Members" node, then public members directly
        /// under the parent. "No members." is added only when all three added nothing.
        /// </summary>
        private void AddMembersToNode(TreeNode parent, DeserializedInstance host)
        {
            int added = 0;

            DeserializedMember debuggerMember = host.DebuggerTypeProxy;
            if (debuggerMember != null)
            {
                DeserializedInstance debuggerValue = debuggerMember.MemberValue;
                if (debuggerValue != null && !debuggerValue.IsNull)
                {
                    TreeNode debuggerNode = CreateTreeNode("DebuggerTypeProxy", 31, 31, true);
                    debuggerNode.Tag = debuggerMember;

                    parent.Nodes.Add(debuggerNode);
                    added++;
                }
            }

            added += AddMembersToNode(parent, "Private Members", host.PrivateMembers);
            added += AddMembersToNode(parent, null, host.PublicMembers);

            if (added == 0)
            {
                TreeNode node = CreateTreeNode("No members.", 31, 31);
                parent.Nodes.Add(node);
            }
        }

        /// <summary>
        /// Returns the number of member nodes added, not counting the category node. A null or
        /// empty dictionary returns 0 and creates no category node.
        /// </summary>
        private int AddMembersToNode(TreeNode parent, string category, IDictionary<string, DeserializedMember> members)
        {
            int count = (members != null ? members.Count : 0);
            if (count == 0)
            {
                return 0;
            }

            int added = 0;
            if (!string.IsNullOrEmpty(category))
            {
                TreeNode categoryNode = CreateTreeNode(category, 32, 32);
                parent.Nodes.Add(categoryNode);

                // From here on, member nodes go under the category node instead of the original
                // parent.
                parent = categoryNode;
            }

            // Members are listed in the order of the default string comparer for their names, not
            // in dictionary order.
            SortedDictionary<string, DeserializedMember> sorted = new SortedDictionary<string, DeserializedMember>(members);
            foreach (KeyValuePair<string, DeserializedMember> pair in sorted)
            {
                TreeNode child;
                DeserializedInstance value = pair.Value.MemberValue;

                if (value.IsBasicType)
                {
                    string s = (!value.IsNull ? Convert.ToString(value.Instance) : NullString);
                    child = CreateTreeNode(string.Format("{0}: {1} (Declared: {2} / Runtime: {3})", pair.Key, s, pair.Value.MemberTypeName, value.RuntimeTypeName), 31, 31);
                }
                else if (value.IsEnum)
                {
                    string enumName;
                    object enumValue;

                    value.GetEnumValue(out enumName, out enumValue);

                    child = CreateTreeNode(string.Format("{0}: {1} / {2} (Declared: {3} / Runtime: {4})", pair.Key, enumName, Convert.ToString(enumValue), pair.Value.MemberTypeName, value.RuntimeTypeName), 31, 31);
                }
                else if (value.IsArray)
                {
                    // Arrays are not lazy: the node shows the declared type with its length, and
                    // the first page of items is added at once.
                    int length = value.ArrayLength;
                    child = CreateTreeNode(string.Format("{0}: {1}[{2}]", pair.Key, pair.Value.MemberTypeName, length), 31, 31);

                    AddArrayToNode(child, pair.Value, 0);
                }
                else
                {
                    // Other objects get a loading node tagged with the member, so their fields are
                    // read only when the node is expanded.
                    child = CreateTreeNode(string.Format("{0}: ({1})", pair.Key, pair.Value.MemberTypeName), 31, 31, true);
                    child.Tag = pair.Value;
                }
                
                parent.Nodes.Add(child);

                added++;
            }

            return added;
        }

        /// <summary>
        /// Fills a lazy node on its first expand, choosing the branch by the runtime type of the
        /// Tag. It returns at once unless the only child is the placeholder, so expanding the node
        /// again does not rebuild it. A Tag of any other type leaves the node empty once the
        /// placeholder is cleared.
        /// </summary>
        private void InspectObject(TreeNode parent, object o)
        {
            if (o == null)
            {
                return;
            }

            if (parent.Nodes.Count != 1 || parent.Nodes[0].Text != "Loading...")
            {
                return;
            }

            parent.Nodes.Clear();
            if (o is IDictionary<string, string>)
            {
                IDictionary<string, string> d = (IDictionary<string, string>)o;
                SortedDictionary<string, string> sorted = new SortedDictionary<string, string>(d);
                foreach (KeyValuePair<string, string> pair in sorted)
                {
                    // The header with this key is skipped, and all other headers are listed sorted
                    // by key.
                    if (pair.Key == "Payload\\Payload")
                    {
                        continue;
                    }
                    TreeNode child = CreateTreeNode(string.Format("{0}: {1}", pair.Key, pair.Value), 31, 31);
                    parent.Nodes.Add(child);
                }
                return;
            }
            // Raw bytes are deserialized through Deserialize. The node label then gets the
            // member's type name appended, or "(NULL)" when nothing was produced.
            if (o is byte[])
            {
                DeserializedMember m = Deserialize((byte[])o);
                if (m.MemberValue != null && !m.MemberValue.IsNull)
                {
                    parent.Text = parent.ToolTipText = string.Format("{0}: {1}", parent.Text, m.MemberTypeName);

                    if (m.MemberValue.HasPayload)
                    {
                        // The payload node is tagged with whatever GetPayload returns, and
                        // InspectObject dispatches on that value's type again when the node is
                        // expanded.
                        TreeNode rawData = CreateTreeNode("Payload", 32, 32, true);
                        rawData.Tag = m.MemberValue.GetPayload();
                        parent.Nodes.Add(rawData);
                    }

                    TreeNode runtimeType = CreateTreeNode(string.Format("RuntimeType: {0}", m.MemberValue.RuntimeTypeName), 32, 32);
                    parent.Nodes.Add(runtimeType);

                    AddMembersToNode(parent, m.MemberValue);
                }
                else
                {
                    parent.Text = parent.ToolTipText = string.Format("{0}: (NULL)", parent.Text);
                }
                return;
            }
            if (o is DeserializedMember)
            {
                DeserializedMember m = (DeserializedMember)o;
                if (m.MemberValue != null && !m.MemberValue.IsNull)
                {
                    // For a member, the label is replaced with the member name and declared type
                    // rather than appended to.
                    parent.Text = parent.ToolTipText = string.Format("{0}: {1}", m.MemberName, m.MemberTypeName);

                    TreeNode runtimeType = CreateTreeNode(string.Format("RuntimeType: {0}", m.MemberValue.RuntimeTypeName), 32, 32);
                    parent.Nodes.Add(runtimeType);

                    AddMembersToNode(parent, m.MemberValue);
                }
                else
                {
                    parent.Text = parent.ToolTipText = string.Format("{0}: {1} ({2})", m.MemberName, NullString, m.MemberTypeName);
                }
                return;
            }
            if (o is DeserializedInstance)
            {
                DeserializedInstance d = (DeserializedInstance)o;
                if (!d.IsNull)
                {
                    TreeNode runtimeType = CreateTreeNode(string.Format("RuntimeType: {0}", d.RuntimeTypeName), 32, 32);
                    parent.Nodes.Add(runtimeType);

                    AddMembersToNode(parent, d);
                }
                return;
            }
            // These pairs come from "More..." nodes and continue array paging at the stored index.
            if (o is KeyValuePair<DeserializedMember, int>)
            {
                KeyValuePair<DeserializedMember, int> pair = (KeyValuePair<DeserializedMember, int>)o;
                AddArrayToNode(parent, pair.Key, pair.Value);
                return;
            }
        }

        /// <summary>
        /// inspectDomain is created on first use and reused until InspectMessage unloads it. The
        /// Deserializer carries the bytes and a starting member named "Instance". DoCallBack runs
        /// DeserializeCallback in that domain, and the result is read from d.Instance after the
        /// call returns.
        /// </summary>
        private DeserializedMember Deserialize(byte[] data)
        {
            if (inspectDomain == null)
            {
                inspectDomain = AppDomain.CreateDomain("Deserialize");
            }

            DeserializedMember instance = new DeserializedMember("Instance", string.Empty, null);
            Deserializer d = new Deserializer();
            d.Data = data;
            d.Instance = instance;
            inspectDomain.DoCallBack(d.DeserializeCallback);

            return d.Instance;
        }

		private void reflectionTree_AfterExpand(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			// Only events whose Action is Expand load content, and only nodes with a Tag have
			// anything to load.
			if (e.Action == TreeViewAction.Expand)
			{
				if (e.Node.Tag != null)
				{
					InspectObject(e.Node, e.Node.Tag);
				}
			}
		}

        private void buttonParent_Click(object sender, EventArgs e)
        {
            MoveToParent();
        }

        /// <summary>
        /// Can be called from any thread: it re-invokes itself on the UI thread, and does nothing
        /// if the form has no handle yet. It walks all nodes breadth-first using a queue of node
        /// collections. Matches of findRegexCompiled turn yellow and all other nodes get the tree's
        /// background back, so a null regex clears every highlight.
        /// </summary>
        private void HighlightCodeBlockNodes()
        {
            if (this.InvokeRequired)
            {
                if (!this.IsHandleCreated)
                {
                    return;
                }
                this.Invoke(new HighlightCodeBlockNodesDelegate(HighlightCodeBlockNodes));
                return;
            }

            Regex regex = findRegexCompiled;
            Queue queue = new Queue();
            queue.Enqueue(codeBlockTree.Nodes);
            while (queue.Count > 0)
            {
                System.Windows.Forms.TreeNodeCollection nodes = (System.Windows.Forms.TreeNodeCollection)queue.Dequeue();
                foreach (System.Windows.Forms.TreeNode node in nodes)
                {
                    if (regex != null && regex.Match(node.Text).Success)
                    {
                        node.BackColor = Color.Yellow;
                    }
                    else
                    {
                        node.BackColor = codeBlockTree.BackColor;
                    }
                    if (node.Nodes.Count > 0)
                    {
                        queue.Enqueue(node.Nodes);
                    }
                }
            }
        }

        /// <summary>
        /// Guid.Empty means no code event is selected. The ID is passed to the worker as it is now,
        /// so a later change of selection does not affect this lookup.
        /// </summary>
        private void MoveToParent()
        {
            try
            {
				if (selectedCodeEventID == Guid.Empty)
				{
					return;
				}
                ThreadPool.QueueUserWorkItem(new WaitCallback(MoveToParentAsync), new object[] { selectedCodeEventID });
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        private void MoveToParentAsync(object state)
        {
            try
            {
                CodeProfilerDataStore dataStore = CodeProfilerService.PublishedService.DataStore;
                if (dataStore == null)
                {
                    return;
                }
                object[] args = (object[])state;
                Guid id = (Guid)args[0];
                // The cast throws if the parent is of another type, and that exception is traced
                // by the catch below.
                CombinedCodeProfilingEvent gce = (CombinedCodeProfilingEvent)dataStore.RetrieveParent(id);
                if (gce == null)
                {
                    return;
                }
                // -1 means the parent's ID has no index in the store, so there is nowhere to move.
                int index = dataStore.EventIDToIndex(gce.EventID);
                if (index == -1)
                {
                    return;
                }
                if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
                {
                    index = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ReverseMap(index);
                }
                // Invoke blocks this worker until SetPosition has run on the UI thread; a mapped
                // index of 4 is passed as 5.
                this.Invoke(new SetPositionDelegate(SetPosition), new object[] { index + 1, gridCode });
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Does nothing unless a SQL operation is selected and it has at least one code block.
        /// </summary>
        private void MoveToCodeBlock()
        {
            try
            {
                if (selectedSqlOperationID == Guid.Empty || selectedSqlOperationCodeBlocks == null || selectedSqlOperationCodeBlocks.Length == 0)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(new WaitCallback(MoveToCodeBlockAsync), new object[] { selectedSqlOperationID, selectedSqlOperationCodeBlocks });
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        private void MoveToCodeBlockAsync(object state)
        {
            try
            {
                CodeProfilerDataStore dataStore = CodeProfilerService.PublishedService.DataStore;
                if (dataStore == null)
                {
                    return;
                }
                object[] args = (object[])state;
                Guid id = (Guid)args[0];
                Guid[] codeBlocks = (Guid[])args[1];
                if (codeBlocks == null || codeBlocks.Length == 0)
                {
                    return;
                }
                // Code blocks are tried in order. The first one that has a store index, and a
                // mapped index other than -1 when a transform is set, is shown, and the method
                // returns after that single SetPosition.
                foreach (Guid codeBlock in codeBlocks)
                {
                    int index = dataStore.EventIDToIndex(codeBlock);
                    if (index != -1)
                    {
                        if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
                        {
                            index = ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ReverseMap(index);
                        }
                        if (index != -1)
                        {
                            this.Invoke(new SetPositionDelegate(SetPosition), new object[] { index + 1, gridCode });
                            return;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Worker-thread loader for a code-block node. The state is object[] { parent event, parent
        /// node, placeholder node }. Child nodes are built off the UI thread, and every change to
        /// the tree goes through codeBlockTree.Invoke.
        /// </summary>
        private void CreateCodeBlockSubTree(object state)
        {
            TreeNode parentNode;
            TreeNode childNode = null;
            try
            {
                object[] args = (object[])state;
                CodeProfilerDataStore dataStore = CodeProfilerService.PublishedService.DataStore;
                if (dataStore == null)
                {
                    return;
                }
                CombinedCodeProfilingEvent parent = (CombinedCodeProfilingEvent)args[0];
                parentNode = (TreeNode)args[1];
                childNode = (TreeNode)args[2];
                int count = dataStore.CountChildren(parent.EventID);
                // Above 20000 children, nothing is loaded and the placeholder shows a message
                // instead; exactly 20000 still loads in full.
                if (count > 20000) // heuristic right now
                {
                    SetTreeNodeTextDelegate del = new SetTreeNodeTextDelegate(SetTreeNodeText);
                    if (gridFiltersItem.Visible)
                    {
                        codeBlockTree.Invoke(del, new object[] { childNode, "Too many items to display. Double click to filter the grid." });
                        // The placeholder's Tag is set to "SetGridCodeFilter:ParentEntryID='<id>'"
                        // only when grid filters are visible, matching the double-click hint in
                        // its text.
                        childNode.Tag = "SetGridCodeFilter:ParentEntryID='" + parent.EventID.ToString() + "'";
                    }
                    else
                    {
                        codeBlockTree.Invoke(del, new object[] { childNode, "Too many items to display." });
                    }
                }
                else
                {
                    CodeProfilerData[] children = dataStore.RetrieveChildren(parent.EventID);
                    if (children != null)
                    {
                        ArrayList list = new ArrayList();
                        CombinedCodeProfilingEvent lastChild = null;
                        foreach (CodeProfilerData child in children)
                        {
                            CombinedCodeProfilingEvent cce = (CombinedCodeProfilingEvent)child;
                            // Each node is built with the previous sibling, which is null for the
                            // first child.
                            TreeNode node = CreateCodeBlockNode(cce, dataStore, lastChild);
                            list.Add(node);
                            lastChild = cce;
                        }
                        if (list.Count > 0)
                        {
                            // All children are added in one AddRange between BeginUpdate and
                            // EndUpdate, each step a separate synchronous Invoke.
                            BeginUpdateTreeNodesDelegate begin = new BeginUpdateTreeNodesDelegate(codeBlockTree.BeginUpdate);
                            codeBlockTree.Invoke(begin);
                            AddRangeTreeNodeDelegate del = new AddRangeTreeNodeDelegate(parentNode.Nodes.AddRange);
                            codeBlockTree.Invoke(del, new object[] { (TreeNode[])list.ToArray(typeof(TreeNode)) });
                            EndUpdateTreeNodesDelegate end = new EndUpdateTreeNodesDelegate(codeBlockTree.EndUpdate);
                            codeBlockTree.Invoke(end);
                            // Re-applying the highlight lets new nodes that match the current find
                            // pattern turn yellow; the method marshals itself to the UI thread.
                            HighlightCodeBlockNodes();
                        }
                    }
                    // The placeholder is removed even when the store returned no children.
                    RemoveTreeNodeDelegate remove = new RemoveTreeNodeDelegate(parentNode.Nodes.Remove);
                    codeBlockTree.Invoke(remove, new object[] { childNode });
                }
            }
            catch (Exception e)
            {
                // On failure the placeholder reads "Failed to build tree." Errors while setting
                // that text are swallowed so the original exception is still traced.
                try
                {
                    if (childNode != null)
                    {
                        SetTreeNodeTextDelegate del = new SetTreeNodeTextDelegate(SetTreeNodeText);
                        codeBlockTree.Invoke(del, new object[] { childNode, "Failed to build tree." });
                    }
                }
                catch
                {
                }
                Trace.WriteLine(e.ToString());
            }
        }
    }
}
