/*
 * Supplies the nested helpers the main form's grids and detail views use. Three CellVirtual
 * classes read grid cells on demand from the UI module's SQL, code and GC transforms; grid row n
 * reads record n-1, and a static caption and percent-width table exists per grid. The GC row
 * highlighter combines filter results, the find pattern and message completeness into row colours.
 * Event handlers run sp_helptext on a pool thread and post the result back with BeginInvoke, feed
 * the rate graph, and build context menus. Deserializer, DeserializedInstance and
 * DeserializedMember wrap a deserialized message as MarshalByRefObject trees, expanded on demand
 * and kept alive by a renewing lease sponsor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Reflection;

using System.Windows.Forms;
using System.Data;
using System.Diagnostics;
using System.Threading;

using System.Management;

using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;
using System.Data.SqlClient;

using Brareza.Diagnostics.SourceGrid;
using Brareza.Diagnostics.SourceGrid.Cells;
using Brareza.Diagnostics.SourceGrid.Cells.Virtual;
using Brareza.Diagnostics.UI.Controls;

using Brareza.Diagnostics.Support;
using Brareza.Profiling.Support;

using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.GCProfiling;
using Brareza.Profiling.Reporting;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// Main application window
	/// </summary>
	public partial class MainForm : System.Windows.Forms.Form
	{
		#region Virtual Stores
		#region SqlVirtualStore
		/// <summary>
		/// Serves SQL grid cells straight from the SQL transform, so no cell values are stored in
		/// the grid; editing is rejected.
		/// </summary>
		private class SqlVirtualStore : CellVirtual
		{
			private MainForm host;

			public SqlVirtualStore( MainForm host )
			{
				this.host = host;
			}

			/// <summary>
			/// Maps a column number to a display value from a CombinedSqlProfilingEvent; any other
			/// data type, and columns past 6, yield an empty string. Null strings become empty
			/// strings.
			/// </summary>
			public virtual object GetValue( SqlProfilerData data, int column )
			{
				Brareza.Profiling.SQLProfiling.CombinedSqlProfilingEvent data2 = data as Brareza.Profiling.SQLProfiling.CombinedSqlProfilingEvent;
				if ( data2 == null )
				{
					return string.Empty;
				}

				switch ( column )
				{
					case 0:
					{
						if ( data2.DatabaseName == null )
						{
							return string.Empty;
						}

						return data2.DatabaseName;
					}
					case 1:
					{
						if ( data2.ProcessName == null )
						{
							return string.Empty;
						}

						return data2.ProcessName;
					}
					case 2:
					{
						return data2.ThreadID;
					}
					case 3:
					{
						if ( data2.CommandText == null )
						{
							return string.Empty;
						}

						return data2.CommandText.Trim();
					}
					case 4:
					{
						// Times are shown day first with milliseconds, e.g. "05-03-2024
						// 14:07:09.123".
						return data2.StartTime.ToString( "dd-MM-yyyy HH:mm:ss.fff" );
					}
					case 5:
					{
						// The "0000.0" format pads to four integer digits and rounds to one
						// decimal, so 12.34 becomes "0012.3".
						return data2.Duration.ToString( "0000.0" );
					}
					case 6:
					{
						// Column 6 lies beyond the six SqlColumns captions and joins the stack
						// trace, a "--" line, and the error condition.
						return ( data2.StackTrace != null ? data2.StackTrace : string.Empty ) + Environment.NewLine + "--" + Environment.NewLine + data2.ErrorCondition;
					}
					default:
					{
						break;
					}
				}

				return string.Empty;
			}

			public override object GetValue( Position position )
			{
				// Grid rows are offset by one from transform indices: row 1 reads record 0.
				int index	= position.Row - 1;

				Brareza.Profiling.SQLProfiling.SqlProfilerData data2 = ( ProfilerApplication.CurrentApplication.UIModule.SqlTransform.Retrieve( index ) as Brareza.Profiling.SQLProfiling.SqlProfilerData );
				if ( data2 == null )
				{
					return string.Empty;
				}

				return GetValue( data2, position.Column );
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		#region CodeVirtualStore
		private class CodeVirtualStore : CellVirtual
		{
			private MainForm host;

			public CodeVirtualStore( MainForm host )
			{
				this.host = host;
			}

			/// <summary>
			/// Code grid counterpart of the SQL mapping; the argument is cast directly to
			/// CombinedCodeProfilingEvent.
			/// </summary>
			public virtual object GetValue( CodeProfilerData data, int column )
			{
	            CombinedCodeProfilingEvent data2 = ( CombinedCodeProfilingEvent )data;

				switch ( column )
				{
					case 0:
					{
						if ( data2.ProcessName == null )
						{
							return string.Empty;
						}

						return data2.ProcessName;
					}
					case 1:
					{
						return data2.ThreadID;
					}
					case 2:
					{
						if ( data2.Category == null )
						{
							return string.Empty;
						}

						return data2.Category;
					}
					case 3:
					{
						if ( data2.SubCategory == null )
						{
							return string.Empty;
						}

						return data2.SubCategory;
					}
					case 4:
					{
						return data2.StartTime.ToString( "dd-MM-yyyy HH:mm:ss.fff" );
					}
					case 5:
					{
						return data2.Duration.ToString( "0000.0" );
					}
					case 6:
					{
						// Column 6 concatenates stack trace, parameters and user name with no
						// separators, skipping any that are null.
						StringBuilder sb	= new StringBuilder();

						if( data2.StackTrace != null )
						{
							sb.Append( data2.StackTrace );
						}

						if( data2.Parameters != null )
						{
							sb.Append( data2.Parameters );
						}

						if( data2.UserName != null )
						{
							sb.Append( data2.UserName );
						}

						return sb.ToString();
					}
					default:
					{
						break;
					}
				}

				return string.Empty;
			}

			public override object GetValue( Position position )
			{
				int index	= position.Row - 1;

				Brareza.Profiling.CodeProfiling.CodeProfilerData data2 = ( ProfilerApplication.CurrentApplication.UIModule.CodeTransform.Retrieve( index ) as Brareza.Profiling.CodeProfiling.CodeProfilerData );
				if ( data2 == null )
				{
					return string.Empty;
				}

				return GetValue( data2, position.Column );
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		#region GCVirtualStore
		private class GCVirtualStore : CellVirtual
		{
			private MainForm host;

			public GCVirtualStore( MainForm host )
			{
				this.host = host;
			}

			/// <summary>
			/// GC grid mapping: columns 0 to 4 come from the send event and show "(unknown)" or
			/// empty when none has been recorded; column 5 counts receive events and column 6 gives
			/// the user data length in bytes.
			/// </summary>
			public virtual object GetValue( GCProfilerData data, int column )
			{
				CombinedGCProfilingEvent data2 = ( CombinedGCProfilingEvent )data;

				switch ( column )
				{
					case 0:
					{
						if ( data2.SendEvent != null )
						{
							DateTime time = data2.SendEvent.SendTime;
							// The send time is converted to local time before formatting.
							return( time.ToLocalTime().ToString( "dd-MM-yyyy HH:mm:ss.fff" ) );
						}
						else
						{
							return "(unknown)";
						}
					}
					case 1:
					{
						if ( data2.SendEvent != null )
						{
							return ( data2.SendEvent.Channel == null ? string.Empty : data2.SendEvent.Channel );
						}
						else
						{
							return "(unknown)";
						}
					}
					case 2:
					{
						if ( data2.SendEvent != null )
						{
							return ( data2.SendEvent.Sender == null ? string.Empty : data2.SendEvent.Sender );
						}
						else
						{
							return "(unknown)";
						}
					}
					case 3:
					{
						if ( data2.SendEvent != null )
						{
							return ( data2.SendEvent.Designation == null ? string.Empty : data2.SendEvent.Designation );
						}
						else
						{
							return string.Empty;
						}
					}
					case 4:
					{
						if ( data2.SendEvent != null )
						{
							// Recipients are joined with ", ", e.g. two destinations A and B give
							// "A, B".
							return ( data2.SendEvent.Destination == null ? string.Empty : string.Join( ", ", data2.SendEvent.Destination ) );
						}
						else
						{
							return string.Empty;
						}
					}
					case 5:
					{
						return ( data2.ReceiveEvents == null ? 0 : data2.ReceiveEvents.Count );
					}
					case 6:
					{
						return ( data2.SendEvent == null ? 0 : ( data2.SendEvent.UserData == null ? 0 : data2.SendEvent.UserData.Length ) );
					}
					default:
					{
						break;
					}
				}

				return string.Empty;
			}

			public override object GetValue( Position position )
			{
				int index	= position.Row - 1;

				GCProfiling.GCProfilerData data2 = ( ProfilerApplication.CurrentApplication.UIModule.GCTransform.Retrieve( index ) as GCProfiling.GCProfilerData );
				if ( data2 == null )
				{
					return string.Empty;
				}

				return GetValue( data2, position.Column );
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}
		}
		#endregion

		#region ColumnHeader
		/// <summary>
		/// Header cell that shows a fixed caption and reports no sort state; SetSortMode ignores
		/// requests, so clicking a header never sorts the virtual grid.
		/// </summary>
		private class ColumnHeader : Brareza.Diagnostics.SourceGrid.Cells.Virtual.ColumnHeader
		{
			private string caption;

			public ColumnHeader( string caption )
			{
				this.caption = caption;
			}

			public override object GetValue( Position position )
			{
				return caption;
			}

			public override void SetValue( Position position, object value )
			{
				throw new NotSupportedException();
			}

			public override SortStatus GetSortStatus( Position p_Position )
			{
				return new SortStatus( GridSortMode.None, false );
			}

			public override void SetSortMode( Position p_Position, GridSortMode p_Mode )
			{
				return;
			}

		}
		#endregion
		#endregion

        #region GC Data Retrieval
        /// <summary>
        /// Captions and width percentages for the GC grid; the percentages sum to 100
        /// (8+20+20+20+25+2+5).
        /// </summary>
        private static string[] gcColumns = { "Send Time", "Channel", "Sender", "Message Type", "Recipients", "Receive Count", "Size (bytes)" };
        private static float[] gcColumnPercents = { 8, 20, 20, 20, 25, 2, 5 };

        /// <summary>
        /// Decides a GC row's highlight. Filter results are applied first, then the find match,
        /// then message completeness; the row is marked highlighted only if some colour was chosen.
        /// </summary>
        private void gridGC_GetRowHighlight(object sender, GetRowHighlightEventArgs e)
        {
            IProfilerDataStore dataStore = ProfilerApplication.CurrentApplication.UIModule.GCTransform;
            if (dataStore == null)
            {
                return;
            }

            // Same one-row offset as the virtual stores: grid row 1 is transform record 0.
            int rowIndex = e.RowIndex - 1;

            GCProfilerData data = dataStore.Retrieve(rowIndex) as GCProfilerData;
            if (data == null)
            {
                return;
            }

	        CombinedGCProfilingEvent combined = data as CombinedGCProfilingEvent;

			Color foreColor	= Color.Empty;
			Color backColor	= Color.Empty;

            IFilter[] filters = GCProfilerService.PublishedService.Filters;

            if (filters != null && filters.Length > 0)
            {
                // Filters are checked in order and the first decisive one wins: Allow stops with
                // no colour, Deny takes the event's highlight colours. A filter returning neither
                // lets the next one decide.
                foreach (IFilter filter in filters)
                {
                    FilterMatch match = filter.IsMatch(data);
                    if (match == FilterMatch.Allow)
                    {
                        break;
                    }
                    else if (match == FilterMatch.Deny)
                    {
                        foreColor = e.HighlightForeColor;
                        backColor = e.HighlightBackColor;
                        break;
                    }
                }
            }

            if (findString != null && findString.Length > 0 && findRegexCompiled != null)
            {
                // A find string starting with "-" inverts the test, so rows that do not match are
                // highlighted.
                bool not = findString.StartsWith("-");
                bool hit = false;

                // The loop checks column numbers 0 to gcColumns.Length, i.e. 0 to 7; column 7
                // falls to the default case and contributes an empty string.
                for (int i = 0; i < gcColumns.Length + 1; i++)
                {
                    string item = gcVirtualStore.GetValue(data, i).ToString();
					
                    bool isMatch = findRegexCompiled.Match(item).Success;
                    if (isMatch)
                    {
                        hit = true;
                        break;
                    }
                }

                if (not ? !hit : hit)
                {
                    // A find hit always sets a yellow background, replacing any background chosen
                    // by a Deny filter.
                    backColor = Color.Yellow;
                }
            }

			// A message with no send event yet marks gcUpdateRequired and, if nothing else
			// coloured it, takes the highlight colours.
			if( combined.SendEvent == null )
			{
                gcUpdateRequired = true;

				if( foreColor == Color.Empty && backColor == Color.Empty )
				{
                    foreColor = e.HighlightForeColor;
                    backColor = e.HighlightBackColor;
				}
			}
			else
			{
                // A send event whose receive count differs from its recipient count also marks
                // gcUpdateRequired; for example 3 destinations with 2 receive events.
                int recipients = ( combined.SendEvent.Destination == null ? 0 : combined.SendEvent.Destination.Length );
				if( combined.ReceiveEvents == null || combined.ReceiveEvents.Count != recipients )
				{
					gcUpdateRequired = true;
				}
			}

			if( foreColor != Color.Empty || backColor != Color.Empty )
			{
                e.HighlightForeColor = foreColor;
                e.HighlightBackColor = backColor;
				e.IsHighlighted = true;
			}
        }
        #endregion

        #region Sql Event Handlers
        /// <summary>
        /// SQL grid captions and widths; the percentages sum to 100 (12+12+12+34+15+15).
        /// </summary>
        private static string[] SqlColumns = new string[] { "Database", "Process", "Thread ID", "Query", "Start Time", "Duration (ms)" };
        private static float[] SqlColumnPercents = { 12, 12, 12, 34, 15, 15 };

        private void sqlText_LinkClicked(object sender, System.Windows.Forms.LinkClickedEventArgs e)
        {
            try
            {
                // The GUID is the text after the last '#'; with no '#', LastIndexOf gives -1 and
                // the whole link text is used. Text that is not a GUID makes the Guid constructor
                // throw, and the click is then ignored.
                string id = e.LinkText.Substring(e.LinkText.LastIndexOf('#') + 1);

                Guid guid = new Guid(id);

                ShowItem(guid.ToString());
            }
            catch
            {
            }
        }

        private void lookupGuidsCheck_CheckedChanged(object sender, System.EventArgs e)
        {
            // Unchecking lookup clears the cached GUID lookups.
            if (!lookupGuidsCheck.Checked)
            {
                DBSupport.ClearGuidCache();
            }
        }

        private void buttonFindCodeBlock_Click(object sender, EventArgs e)
        {
            MoveToCodeBlock();
        }

        /// <summary>
        /// Works out which object to pass to sp_helptext and hands the query to a pool thread so
        /// the UI does not block.
        /// </summary>
        private void HelpTextClickHandler(object sender, System.EventArgs e)
        {
            if ((((ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore as Brareza.Profiling.CodeProfiling.SqlServerDataStoreCode) == null) ||
            ((ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore as Brareza.Profiling.SQLProfiling.SqlServerDataStoreSql) == null)))
            {
                return;
            }

            string helpTextName;

            if (this.sqlText.SelectionLength > 0)
            {
                helpTextName = this.sqlText.SelectedText;
            }
            else
            {
                string input = this.sqlText.Text.Trim();

                // With no selection, text starting with "exec" (any case) yields the word between
                // the first and second spaces: "EXEC dbo.GetOrders @id=1" gives "dbo.GetOrders".
                // "exec proc" with no second space gives nothing.
                if (input.Length > 4 && input.Substring(0, 4).ToLower() == "exec")
                {
                    int pos = input.IndexOf(' ');

                    if (pos < 0)
                        return;

                    int pos2 = input.IndexOf(' ', pos + 1);
                    if (pos2 < 0)
                        return;

                    helpTextName = input.Substring(pos + 1, pos2 - pos - 1);
                }
                else
                {
                    return;
                }
            }

	        // This call binds to the single-parameter overload below as a WaitCallback.
	        ThreadPool.QueueUserWorkItem( HelpTextClickHandler, helpTextName );
        }

        /// <summary>
        /// Runs on a pool thread: sp_helptext returns the object's definition as rows of text,
        /// which are concatenated from column 0 and posted to SetDescriptionText on the UI thread
        /// through BeginInvoke. Failures are only traced.
        /// </summary>
        private void HelpTextClickHandler( object state )
        {
			string helpTextName = ( string )state;

            try
            {
                StringBuilder resultText = new StringBuilder();

				using( SqlConnection connection = ConnectionSupport.CreateConnection() )
				using( SqlCommand command = connection.CreateCommand() )
				{
					command.CommandType = CommandType.StoredProcedure;
					command.CommandText = "sp_helptext";
					command.Parameters.AddWithValue( "@objname", helpTextName );

					using( IDataReader reader = command.ExecuteReader() )
					{
						while ( reader.Read() )
						{
							string s = reader.GetString( 0 );
							resultText.Append( s );
						}
					}

					BeginInvoke( new SetDescriptionTextDelegate( SetDescriptionText ), new object[] { resultText.ToString() } );
				}
            }
            catch (System.Exception exc)
            {
                Trace.WriteLine(exc.ToString());
            }
        }

        private void reflectorItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                // The trace line under the caret is passed whole to the reflector module; a caret
                // outside the text's lines does nothing.
                int line = this.traceText.GetLineFromCharIndex(this.traceText.SelectionStart);

                if (line < 0 || line >= this.traceText.Lines.Length)
                {
                    return;
                }

                string selectedText = this.traceText.Lines[line];

                ProfilerApplication.CurrentApplication.ReflectorModule.StartReflector(selectedText);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
            }
        }

        private void sqlText_CreateContextMenu(object sender, Brareza.Diagnostics.UI.Controls.CreateContextMenuEventArgs e)
        {
			// The separator is added whatever the store types; the sp_helptext entry only when
			// both stores are SQL Server types, matching the check in HelpTextClickHandler.
			e.ContextMenu.MenuItems.Add( "-" );

			if( ( ProfilerApplication.CurrentApplication.ProfilerModule.CodeStore as SqlServerDataStoreCode ) != null &&
				( ProfilerApplication.CurrentApplication.ProfilerModule.SqlStore as SqlServerDataStoreSql ) != null )
			{
				e.ContextMenu.MenuItems.Add( "EXECUTE sp_helptext", new System.EventHandler( HelpTextClickHandler ) );
			}
		}
		#endregion

		#region Trace Event Handlers
		private void traceText_CreateContextMenu(object sender, Brareza.Diagnostics.UI.Controls.CreateContextMenuEventArgs e)
		{
            if (ProfilerApplication.CurrentApplication.ReflectorModule.ReflectorAvailable)
            {
                e.ContextMenu.MenuItems.Add(new MenuItem("-"));

                foreach (MenuItem item in this.stackTraceMenu.MenuItems)
                {
                    // The items are cloned because a MenuItem can belong to only one menu; adding
                    // the originals would take them out of stackTraceMenu.
                    e.ContextMenu.MenuItems.Add(item.CloneMenu());
                }
            }
        }
        #endregion

        #region Menu Event Handlers
        /// <summary>
        /// Toggles the real-time graph panel and keeps the menu check mark in step with its
        /// visibility.
        /// </summary>
        private void realTimeItem_Click(object sender, System.EventArgs e)
        {
            bool visible = !realTimeItem.Checked;

            graphPanel.Visible = visible;
            realTimeItem.Checked = visible;
        }
        #endregion

        #region Graphics
        /// <summary>
        /// Supplies one value and colour per graph series: index 0 is SQL, 1 is code and 2 is GC. A
        /// rate is used only when the service is published and its profiler is enabled, otherwise
        /// 0; rates are truncated to int.
        /// </summary>
        private void performanceGraph_GatherChartInfo(object sender, Brareza.Diagnostics.UI.Controls.GatherChartInfoEventArgs e)
        {
			Brareza.Profiling.SQLProfiling.SqlProfilerService SqlService = Brareza.Profiling.SQLProfiling.SqlProfilerService.PublishedService;

			if( SqlService != null && Brareza.Profiling.SQLProfiling.SqlProfilerService.ProfilerEnabledSql )
			{
				e.Value[0] = ( int )SqlService.RateTracker.Rate;
			}
			else
			{
	            e.Value[0] = 0;
			}

            e.GraphColor[0] = this.sqlGraphColor;

			Brareza.Profiling.CodeProfiling.CodeProfilerService CodeService = Brareza.Profiling.CodeProfiling.CodeProfilerService.PublishedService;

			if( CodeService != null && Brareza.Profiling.CodeProfiling.CodeProfilerService.ProfilerEnabledCode )
			{
				e.Value[1] = ( int )CodeService.RateTracker.Rate;
			}
			else
			{
	            e.Value[1] = 0;
			}

            e.GraphColor[1] = this.codeGraphColor;
			            
            Brareza.Profiling.GCProfiling.GCProfilerService GCService = Brareza.Profiling.GCProfiling.GCProfilerService.PublishedService;
	
			if( GCService != null && Brareza.Profiling.GCProfiling.GCProfilerService.ProfilerEnabledGC )
			{
                e.Value[2] = ( int )GCService.RateTracker.Rate;
			}
			else
			{
	            e.Value[2] = 0;
			}

            e.GraphColor[2] = this.gcGraphColor;
        }
		#endregion

        #region Regions

        #region Deserialize Property
        /// <summary>
        /// A class representing a deserialized object structure.
        /// </summary>
        [Serializable]
        private class Deserializer
        {
            /// <summary>
            /// Serialized object direct from INotificationService.Deserialize
            /// </summary>
            private byte[] data;

            /// <summary>
            /// Deserialized object
            /// </summary>
            private DeserializedMember instance;

            /// <summary>
            /// Deserialization exception
            /// </summary>
            private Exception exception;

            /// <summary>
            /// Serialized object direct from INotificationService.Deserialize
            /// </summary>
			public byte[] Data
            {
                get
                {
                    return data;
                }
                set
                {
                    data = value;
                }
            }

            /// <summary>
            /// Deserialized object
            /// </summary>
            public DeserializedMember Instance
            {
                get
                {
                    return instance;
                }
                set
                {
                    instance = value;
                }
            }


            /// <summary>
            /// Deserialization exception
            /// </summary>
            public Exception Exception
            {
                get
                {
                    return exception;
                }
                set
                {
                    exception = value;
                }
            }

            /// <summary>
            /// Assembly.LoadWithPartialName has been deprecated, but we need it.
            /// Do it the way Microsoft tells us to do it -- with reflection.
            /// </summary>
            private Assembly LoadWithPartialNameHack(string partialName)
            {
                return (Assembly)typeof(System.Reflection.Assembly).InvokeMember(
                    "LoadWithPartialName",
                    BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod,
                    null, null, new object[] { partialName });
            }

            /// <summary>
            /// Callback that gets called on a separate thread to do the deserialization of the input parameters.
            /// </summary>
            public void DeserializeCallback()
            {
                // Loads the communications assembly by partial name, creates its
                // SerializerProtocol, and reads its private formatter field, then deserializes the
                // stored bytes with it. Every call goes through reflection, so no compile-time
                // reference to that assembly is needed.
                try
                {
					// get serializer
                    Assembly assembly = LoadWithPartialNameHack("Brareza.GroupCommunications");
                    Type type = assembly.GetType("Brareza.GroupCommunications.Protocols.SerializerProtocol", false, false);
                    object protocol = Activator.CreateInstance(type);
                    object formatter = type.InvokeMember("formatter", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, protocol, null);

					// deserialize message
                    using (MemoryStream stream = new MemoryStream(data))
                    {
                        object instanceObject = formatter.GetType().InvokeMember("Deserialize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, formatter, new object[] {
                            stream});

                        // A null result is recorded under NullString as the type name, wrapped in
                        // an empty DeserializedInstance.
                        if (instanceObject == null)
                        {
                            instance.MemberTypeName = NullString;
                            instance.MemberValue = new DeserializedInstance(null);
                        }
                        else
                        {
                            instance.MemberTypeName = instanceObject.GetType().FullName;
							instance.MemberValue = new DeserializedInstance( instanceObject );
                        }
                    }
                }
                catch (Exception exc)
                {
                    // On failure the exception itself becomes the displayed value and type, and is
                    // also kept in the Exception property.
                    instance.MemberTypeName = exc.GetType().FullName;
                    instance.MemberValue = new DeserializedInstance(exc);
                    exception = exc;
                }
            }

        }
        #endregion Deserialize Property

        #region Delegates


        #endregion

		#region InfiniteSponsor
		/// <summary>
		/// A hack sponsor solution because this ISponsor instance
		/// is returned remotely and we need to guarantee its lifetime.
		/// </summary>
		private class InfiniteSponsor : MarshalByRefObject, ISponsor
		{
			#region Sponsor Members

			/// <summary>
			/// Renew 30 seconds on a call to Renewal.
			/// </summary>
			/// <param name="lease">The lease to renew.</param>
			/// <returns>30 seconds from now.</returns>
			public TimeSpan Renewal(ILease lease)
			{
				// The lease manager calls this when the lease is about to expire; returning 30
				// seconds each time extends the lease again, so the object stays reachable for as
				// long as the sponsor answers.
				return TimeSpan.FromSeconds(30);
			}

			#endregion
		}
		#endregion

		#region DeserializedInstance
		/// <summary>
		/// A remotable object as a wrapper around an instance deserialized from a buffer supplied
		/// by a INotificationService.Deserialize event handler.
        /// Allows the AppDomain serializer to transparently transfer objects to the foreground thread.
		/// </summary>
		private class DeserializedInstance : MarshalByRefObject
		{
			/// <summary>
			/// The type is cached at construction and is null for a null instance; the payload
			/// fields are filled once by FindPayload.
			/// </summary>
			private Type				instanceType;
			private bool				hasPayload;
			private DeserializedInstance	payload;
			private object				instance;

			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="instance">The deserialized instance.</param>
			public DeserializedInstance(object instance)
			{
				this.instance = instance;
				this.instanceType = instance != null ? instance.GetType() : null;

				// Finding the payload eagerly builds a chain: a payload that itself has a
				// Payload\Payload header is wrapped the same way, one level after another.
				FindPayload();
			}

			/// <summary>
			/// Marshalled-by-reference objects have an 'Infinite Sponsor' to guarantee them a lifetime
			/// when operated on remotely.
			/// </summary>
			/// <returns>An ISponsor object that will always renew.</returns>
			public override object InitializeLifetimeService()
			{
				// The lease from the base class gets a renewing sponsor, so remote clients can
				// keep using the object.
				ILease lease = (ILease)base.InitializeLifetimeService();

				lease.Register((ISponsor)new InfiniteSponsor());

				return lease;
			}

			/// <summary>
			/// The type name of the deserialized type.
			/// </summary>
			public string RuntimeTypeName
			{
				get
				{
					if (instanceType == null)
					{
						return NullString;
					}
					else
					{
						return instanceType.FullName;
					}
				}
			}


			/// <summary>
			/// True iff this instance has a payload.
			/// </summary>
			public bool HasPayload
			{
				get
				{
					return hasPayload;
				}
			}


			/// <summary>
			/// The serialized object's payload.
			/// </summary>
			/// <returns>DeserializedInstance for payload, or null instance if no payload.</returns>
			public DeserializedInstance GetPayload()
			{
				if (!hasPayload)
				{
					return null;
				}
				else
				{
					return payload;
				}
			}


			/// <summary>
			/// Internal function to find the payload of this instance, if it has one.
			/// </summary>
			private void FindPayload()
			{
				// Looks for a public Headers property holding an IDictionary<string, object> with
				// the key Payload\Payload. Any exception, such as a null Headers value, is caught;
				// hasPayload then stays false.
				hasPayload = false;
				payload = null;
				
				if (instance != null)
				{
					try
					{
						PropertyInfo headersProperty = instanceType.GetProperty("Headers");
						if (headersProperty != null)
						{
							IDictionary<string, object> headers = headersProperty.GetValue(instance, null) as IDictionary<string, object>;
							object temp;
							if (hasPayload = headers.TryGetValue("Payload\\Payload", out temp))
							{
								payload = new DeserializedInstance(temp);
							}
						}
					}
					catch
					{
					}
				}
			}


			/// <summary>
			/// True iff the value of the instance is null.
			/// </summary>
			public bool IsNull
			{
				get
				{
					return instance == null;
				}
			}


			/// <summary>
			/// True iff the instance is of a well-known basic type (number, string, boolean).
			/// </summary>
			public bool IsBasicType
			{
				get
				{
					// A null instance counts as basic, so it can be displayed as a plain value.
					if (instanceType == null)
					{
						return true;
					}

					if ((typeof(sbyte) == instanceType) ||
						(typeof(Int16) == instanceType) ||
						(typeof(Int32) == instanceType) ||
						(typeof(Int64) == instanceType) ||
						(typeof(byte) == instanceType) ||
						(typeof(UInt16) == instanceType) ||
						(typeof(UInt32) == instanceType) ||
						(typeof(UInt64) == instanceType) ||
						(typeof(Guid) == instanceType) ||
						(typeof(String) == instanceType) ||
						(typeof(Boolean) == instanceType) ||
						(typeof(Single) == instanceType) ||
						(typeof(Double) == instanceType))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
			}

			/// <summary>
			/// True iff the instance is an array.
			/// </summary>
			public bool IsArray
			{
				get
				{
					if (instanceType == null)
					{
						return false;
					}

					return instanceType.IsArray;
				}
			}


			/// <summary>
			/// Length of an array, or 0 if not an array,
			/// </summary>
			public int ArrayLength
			{
				get
				{
					Array instanceAsArray = instance as Array;
					if (instanceAsArray != null)
					{
						return instanceAsArray.Length;
					}
					else
					{
						return 0;
					}
				}
			}


			/// <summary>
			/// Returns element at index in given array.
			/// </summary>
			/// <param name="index">Array index.</param>
			/// <returns>Array element wrapped in DeserializedMember.</returns>
			public DeserializedMember GetArrayItem(int index)
			{
				Array instanceAsArray = instance as Array;
				if (instanceAsArray != null)
				{
					object arrayElement = instanceAsArray.GetValue(index);

					// Elements are named by index in brackets, e.g. "[3]", and typed by the
					// array's declared element type rather than by the element's runtime type. An
					// index outside the array makes Array.GetValue throw.
					return new DeserializedMember(string.Format("[{0}]", index), instanceType.GetElementType().FullName, arrayElement);
				}
				else
				{
					return null;
				}
			}

			/// <summary>
			/// True iff the instance is an enum.
			/// </summary>
			public bool IsEnum
			{
				get
				{
					if (instanceType == null)
					{
						return false;
					}

					return instanceType.IsEnum;
				}
			}
			
			/// <summary>
			/// Returns enum value and name if instance is an enum.
			/// </summary>
			/// <param name="enumValueName">Name of enum value.</param>
			/// <param name="enumValueObject">Type-independent value of enum.</param>
			public void GetEnumValue(out string enumValueName, out object enumValueObject)
			{
				if (instance == null || !instanceType.IsEnum)
				{
					enumValueName = null;
					enumValueObject = null;
					return;
				}

				// The enum is converted to its underlying type, so a byte-backed enum with value 2
				// gives the byte 2 alongside its name.
				Type enumValueType = Enum.GetUnderlyingType(instanceType);
				enumValueName = Enum.GetName(instanceType, instance);
				enumValueObject = Convert.ChangeType(instance, enumValueType);
			}

			/// <summary>
			/// The deserialized object.
			/// </summary>
			public object Instance
			{
				get
				{
					return instance;
				}
			}

			/// <summary>
			/// Builds the member tables lazily, the first time any of the three properties below is
			/// read; it returns early once either dictionary exists.
			/// </summary>
			private void InitializeMembers()
			{
				if (publicMembers != null || privateMembers != null)
				{
					return;
				}

				publicMembers = new Dictionary<string, DeserializedMember>();
				privateMembers = new Dictionary<string, DeserializedMember>();

				debuggerTypeProxy = null;

				if (instance != null)
				{
					Type instanceType = instance.GetType();

					try
					{
						DebuggerTypeProxyAttribute dtpAttr = (DebuggerTypeProxyAttribute)Attribute.GetCustomAttribute(instanceType, typeof(DebuggerTypeProxyAttribute));
						if (dtpAttr != null)
						{
							// The proxy type is resolved by name and, for a generic instance,
							// closed over the instance's generic arguments before one is created
							// around the instance. Any failure leaves debuggerTypeProxy null.
							System.Type dtpType = System.Type.GetType(dtpAttr.ProxyTypeName);
							if (instanceType.IsGenericType)
							{
								dtpType = dtpType.MakeGenericType(instanceType.GetGenericArguments());
							}

							if (dtpType != null)
							{
								object o = Activator.CreateInstance(dtpType, instance);
								debuggerTypeProxy = new DeserializedMember("DebuggerTypeProxy", dtpType.FullName, o);
							}
						}
					}
					catch
					{
						// OK, let it be
					}

					// Walks from the runtime type up through its base types. Entries are keyed by
					// member name, so a member found at a base level replaces one of the same name
					// found earlier.
					while (instanceType != null)
					{
						foreach (MemberInfo member in instanceType.GetMembers(
							BindingFlags.Public |
							BindingFlags.NonPublic | BindingFlags.Instance))
						{
							// if the field/property is hidden from debugging, don't show it
							DebuggerHiddenAttribute hiddenAttr = (DebuggerHiddenAttribute)Attribute.GetCustomAttribute(member, typeof(DebuggerHiddenAttribute), true);
							if (hiddenAttr != null)
							{
								continue;
							}

							DebuggerBrowsableAttribute browsableAttr = (DebuggerBrowsableAttribute)Attribute.GetCustomAttribute(member, typeof(DebuggerBrowsableAttribute), true);

							bool isPublic = false;
							DeserializedMember deserializedMember = null;

							FieldInfo fieldMember = member as FieldInfo;
							// Fields are always listed unless DebuggerHidden; public fields go to
							// the public table, all others to the private one.
							if (fieldMember != null)
							{
								isPublic = fieldMember.IsPublic;
								deserializedMember = new DeserializedMember(fieldMember.Name, fieldMember.FieldType.FullName, fieldMember.GetValue(instance));
							}

							PropertyInfo propertyMember = member as PropertyInfo;
							// Properties are listed only if they carry DebuggerBrowsable, are
							// readable and have no index parameters; they count as public if
							// either accessor is public.
							if (propertyMember != null && browsableAttr != null)
							{
								if (propertyMember.CanRead && propertyMember.GetIndexParameters().Length == 0)
								{
									MethodInfo accessor = null;

									accessor = propertyMember.GetGetMethod();
									if (accessor != null && accessor.IsPublic)
									{
										isPublic = true;
									}

									accessor = propertyMember.GetSetMethod();
									if (accessor != null && accessor.IsPublic)
									{
										isPublic = true;
									}

									deserializedMember = new DeserializedMember(propertyMember.Name, propertyMember.PropertyType.FullName, propertyMember.GetValue(instance, null));
								}
							}

							if (deserializedMember != null)
							{
								if (isPublic)
								{
									publicMembers[member.Name] = deserializedMember;
								}
								else
								{
									privateMembers[member.Name] = deserializedMember;
								}
							}
						}

						instanceType = instanceType.BaseType;
					}
				}
			}

			private DeserializedMember		debuggerTypeProxy;
			private IDictionary<string, DeserializedMember> privateMembers;
			private IDictionary<string, DeserializedMember> publicMembers;

			/// <summary>
			/// The dynamically-constructed debugger type proxy object.
			/// </summary>
			public DeserializedMember DebuggerTypeProxy
			{
				get
				{
					// Reading any of the three member properties triggers the one-time member
					// scan.
					InitializeMembers();
					return debuggerTypeProxy;
				}
				set
				{
					debuggerTypeProxy = value;
				}
			}
			
			/// <summary>
			/// Dictionary of private fields and properties.
			/// </summary>
			public IDictionary<string, DeserializedMember> PrivateMembers
			{
				get
				{
					InitializeMembers();
					return privateMembers;
				}
				set
				{
					privateMembers = value;
				}
			}

			/// <summary>
			/// Dictionary of public fields and properties.
			/// </summary>
			public IDictionary<string, DeserializedMember> PublicMembers
			{
				get
				{
					InitializeMembers();
					return publicMembers;
				}
				set
				{
					publicMembers = value;
				}
			}
		}
		#endregion

		#region DeserializedMember
		/// <summary>
		/// A remotable object to wrap the name, type, and value of a deserialized object.
		/// </summary>
		private class DeserializedMember : MarshalByRefObject
		{
			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="memberName">Name of member.</param>
			/// <param name="memberTypeName">Type name of member.</param>
			/// <param name="memberValue">Value of member.</param>
			public DeserializedMember(string memberName, string memberTypeName, object memberValue)
			{
				this.memberName = memberName;
				this.memberTypeName = memberTypeName;
				// The value is wrapped at once, so its payload chain is resolved here while its
				// members are still scanned lazily.
				this.memberValue = new DeserializedInstance(memberValue);
			}

			/// <summary>
			/// Marshalled-by-reference objects have an 'Infinite Sponsor' to guarantee them a lifetime
			/// when operated on remotely.
			/// </summary>
			/// <returns>An ISponsor object that will always renew.</returns>
			public override object InitializeLifetimeService()
			{
				ILease lease = (ILease)base.InitializeLifetimeService();

				lease.Register((ISponsor)new InfiniteSponsor());

				return lease;
			}

			private string memberName;

			/// <summary>
			/// The name of the field or property, or "[array_index]" for array elements.
			/// </summary>
			public string MemberName
			{
				get
				{
					return memberName;
				}
				set
				{
					memberName = value;
				}
			}

			private string memberTypeName;

			/// <summary>
			/// The name of the compile-time type of the field or property.
			/// </summary>
			public string MemberTypeName
			{
				get
				{
					return memberTypeName;
				}
				set
				{
					memberTypeName = value;
				}
			}

			private DeserializedInstance memberValue;

			/// <summary>
			/// The instance of the deserialized object.
			/// </summary>
			public DeserializedInstance MemberValue
			{
				get
				{
					return memberValue;
				}
				set
				{
					memberValue = value;
				}
			}
		}
		#endregion

		#region StateSuspend
        private partial class StateSuspend : IDisposable
        {
			/// <summary>
			/// The flags hold, for SQL, code and GC in turn, an enabled state and a filters-applied
			/// state.
			/// </summary>
			private MainForm				mainForm;

			private bool					sqlEnabled;
			private bool					sqlFiltersApplied;
			private bool					codeEnabled;
			private bool					codeFiltersApplied;
			private bool					gcEnabled;
			private bool					gcFiltersApplied;
        }
        #endregion

		#region ReportClickHandler
		/// <summary>
		/// Binds one report to a menu click; the returned delegate targets the helper instance, so
		/// the report stays with the menu item for as long as the handler is attached.
		/// </summary>
		private class ReportClickHandler
		{
			private MainForm				parent;
			private IReport					report;

			private EventHandler			clickHandler;

			private ReportClickHandler(MainForm parent, IReport report)
			{
				this.parent = parent;
				this.report = report;

				clickHandler = new EventHandler(RunReportHandler);
			}

			public static EventHandler GetClickHandler(MainForm parent, IReport report)
			{
				return new ReportClickHandler(parent, report).clickHandler;
			}

			private void RunReportHandler(object sender, EventArgs e)
			{
                // The report runs through the UI module; the sender and event data are not used.
                ProfilerApplication.CurrentApplication.UIModule.RunReport(report);
            }
		}
		#endregion

		/// <summary>
		/// Code grid captions and widths; the percentages sum to 100 (14+14+18+18+18+18).
		/// </summary>
		private static string[] CodeColumns = new string[] { "Process", "Thread ID", "Category", "Sub-Category", "Start Time", "Duration (ms)" };
		private static float[] CodeColumnPercents = { 14, 14, 18, 18, 18, 18 };

        #endregion
    }
}
