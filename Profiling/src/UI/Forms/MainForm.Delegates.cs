using System;
using System.Collections;
using System.Resources;
using System.Timers;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml.XPath;
using System.Web;
using System.Data.SqlClient;


using FirebirdSql.Data.FirebirdClient;

using Brareza.Diagnostics;
using Brareza.Diagnostics.UI.Controls;
using Brareza.Diagnostics.Support;
using Brareza.Profiling.Support;
using Brareza.Profiling.Framework;
using Brareza.Profiling.SQLProfiling;
using Brareza.Profiling.CodeProfiling;
using Brareza.Profiling.GCProfiling;

namespace Brareza.Profiling.UI.Forms
{
	/// <summary>
	/// This class is the main form for this application.
	/// </summary>
	public partial class MainForm : Form
	{
		private delegate void EndGuidLookupDelegate(string text, string[] splits, ArrayList guids, Hashtable guidDescriptions);
		private delegate void SetDescriptionTextDelegate(string text);
		private delegate void VoidDelegate();
		private delegate DialogResult ShowDialogDelegate(IWin32Window parent);
		private delegate void AddRangeTreeNodeDelegate(TreeNode[] nodes);
		private delegate void ClearDelegate();
		private delegate void BeginUpdateTreeNodesDelegate();
		private delegate void SetPositionDelegate(int row, WindowGrid targetGrid);
		private delegate void HighlightCodeBlockNodesDelegate();
		private delegate void RunStartupReportsDelegate();
		private delegate void SetSearchProgressDelegate(int row, int totalRows);
		private delegate bool EndProfilingDelegate();
		private delegate void EndUpdateTreeNodesDelegate();
		private delegate int AddTreeNodeDelegate(TreeNode node);
		private delegate void ClearTreeNodesDelegate();
		private delegate void RemoveTreeNodeDelegate(TreeNode node);
		private delegate void SetTreeNodeTextDelegate(TreeNode node, string text);

		/// <summary>
		/// This class suspends the state of profiling and sets it up for batch operations.
		/// </summary>
		private partial class StateSuspend : IDisposable
		{
			/// <summary>
			/// This constructor will store the given state of sqlEnabled, codeEnabled and gcEnabled and set those booleans
			/// to false in the same way as setting the checkmenu items.
			/// </summary>
			/// <param name="mainForm">The main form</param>
			private StateSuspend(MainForm mainForm)
			{
				// The form is kept for the lifetime of the suspension, although the saved state
				// comes only from the static services and the UI module.
				this.mainForm = mainForm;

				// This is the old state.
				this.sqlEnabled = SqlProfilerService.ProfilerEnabledSql;
				// The old filter state is read only when a transform exists; a missing transform
				// is recorded as not applied.
				this.sqlFiltersApplied = ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null ? ProfilerApplication.CurrentApplication.UIModule.SqlTransform.ApplyTransform : false;
				this.codeEnabled = CodeProfilerService.ProfilerEnabledCode;
				this.codeFiltersApplied = ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null ? ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform : false;
				this.gcEnabled = GCProfilerService.ProfilerEnabledGC;
				this.gcFiltersApplied = ProfilerApplication.CurrentApplication.UIModule.GCTransform != null ? ProfilerApplication.CurrentApplication.UIModule.GCTransform.ApplyTransform : false;

				// This is the new state.
				SqlProfilerService.ProfilerEnabledSql = false;
				// Each transform is null-checked because a module may have no transform for that
				// kind of profiling; that filter is then left alone.
				if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.SqlTransform.ApplyTransform = false;
				}
				CodeProfilerService.ProfilerEnabledCode = false;
				if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform = false;
				}
				GCProfilerService.ProfilerEnabledGC = false;
				if (ProfilerApplication.CurrentApplication.UIModule.GCTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.GCTransform.ApplyTransform = false;
				}
			}

			/// <summary>
			/// The finalizer does nothing, so profiling is only restored when Dispose is called,
			/// which makes a using block around the batch work necessary.
			/// </summary>
			~StateSuspend()
			{
			}

			/// <summary>
			/// Static creation method.
			/// </summary>
			/// <param name="mainForm">The main form.</param>
			/// <returns>A new StateSuspend.</returns>
			public static IDisposable Suspend(MainForm mainForm)
			{
				// Creating the object switches all profiling and filters off at once, so the
				// caller should call this at the start of a using statement and not earlier.
				return new StateSuspend(mainForm);
			}

			/// <summary>
			/// This is the disposal. It sets profiling back how it was.
			/// </summary>
			public void Dispose()
			{
				// Reset it all.
				SqlProfilerService.ProfilerEnabledSql = this.sqlEnabled;
				// Restoring checks for null again because a transform may have been added or
				// removed during the batch; a transform that appeared meanwhile gets the value
				// recorded from before, which is false when it was absent then.
				if (ProfilerApplication.CurrentApplication.UIModule.SqlTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.SqlTransform.ApplyTransform = this.sqlFiltersApplied;
				}
				// Restoring runs in the same order as suspending: SQL, then code, then memory
				// collection, each followed by its filter.
				CodeProfilerService.ProfilerEnabledCode = this.codeEnabled;
				if (ProfilerApplication.CurrentApplication.UIModule.CodeTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.CodeTransform.ApplyTransform = this.codeFiltersApplied;
				}
				GCProfilerService.ProfilerEnabledGC = this.gcEnabled;
				if (ProfilerApplication.CurrentApplication.UIModule.GCTransform != null)
				{
					ProfilerApplication.CurrentApplication.UIModule.GCTransform.ApplyTransform = this.gcFiltersApplied;
				}
			}
		}
	}
}
