/*
 * Forms a tree of report folders in which each folder's Folders list always contains the children
 * whose parent is that folder. The constructor, the Parent setter and Delete keep both sides of
 * this link in step.
 */
using System.Collections;

namespace Brareza.Profiling.Reporting
{
	public class ReportFolder
	{
		private ReportFolder parent;
		private string name;

		public ReportFolder(string name):this(null, name)
		{
		}

		public ReportFolder(ReportFolder parent, string name)
		{
			this.parent = parent;
			this.name = name;
			if(parent!=null)
				parent.folders.Add(this);
		}

		public ReportFolder Parent
		{
			get { return parent; }
			// Setting the same parent is a no-op. Otherwise the folder moves from the old parent's
			// list to the new one's, and null detaches it.
			set
			{
				if(value==parent)
					return;
				if(parent!=null)
					parent.folders.Remove(this);
				parent = value;
				if(parent!=null)
					parent.folders.Add(this);
			}
		}

		public string Name
		{
			get { return name; }
		}

		private IList folders = new ArrayList();
		public IList Folders
		{
			get { return folders; }
		}

		private IList reports = new ArrayList();
		public IList Reports
		{
			get { return reports; }
		}

		/// <summary>
		/// Only unlinks the folder from its parent. Its subfolders and reports stay attached to it.
		/// </summary>
		public virtual void Delete()
		{
			if(parent!=null)
			{
				parent.folders.Remove(this);
				parent = null;
			}
		}

		/// <summary>
		/// Removes only the first report with a matching name. A name that is not present is
		/// ignored.
		/// </summary>
		public virtual void DeleteReport(string name)
		{
			for(int i=0; i<reports.Count; ++i)
			{
				IReport report = (IReport)reports[i];
				if(report.Name==name)
				{
					reports.RemoveAt(i);
					return;
				}
			}
		}

		public IReport GetReport(string name)
		{
			foreach(IReport report in reports)
			{
				if(report.Name==name)
					return report;
			}
			return null;
		}
	}
}
