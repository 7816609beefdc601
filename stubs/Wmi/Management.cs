// Stand-in for WMI (System.Management), which Mono does not implement: it answers the one query
// the Profiler makes, Win32_LogicalDisk Size and FreeSpace by Name, from the real disk through
// DriveInfo. A name that is empty means the drive of the current folder.
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
	public class SelectQuery
	{
		private string className;
		private string condition;

		/// <summary>
		/// selectedProperties is ignored; every result has Name, Size and FreeSpace whatever was
		/// asked for.
		/// </summary>
		public SelectQuery(string className, string condition, string[] selectedProperties)
		{
			this.className = className;
			this.condition = condition;
		}

		public string ClassName { get { return this.className; } }
		public string Condition { get { return this.condition; } }
	}

	public class ManagementObject
	{
		private Hashtable properties;

		internal ManagementObject(Hashtable properties)
		{
			this.properties = properties;
		}

		public object this[string propertyName]
		{
			get { return this.properties[propertyName]; }
		}
	}

	public class ManagementObjectCollection : IEnumerable
	{
		private ArrayList objects;

		internal ManagementObjectCollection(ArrayList objects)
		{
			this.objects = objects;
		}

		public IEnumerator GetEnumerator()
		{
			return this.objects.GetEnumerator();
		}
	}

	public class ManagementObjectSearcher
	{
		private SelectQuery query;

		public ManagementObjectSearcher(SelectQuery query)
		{
			this.query = query;
		}

		public ManagementObjectCollection Get()
		{
			if (this.query.ClassName != "Win32_LogicalDisk")
			{
				// Real WMI can query any class; this stub throws for all but Win32_LogicalDisk.
				throw new NotSupportedException("Not supported here: " + this.query.ClassName);
			}

			string name = null;
			Match match = Regex.Match(this.query.Condition ?? string.Empty, "^\\s*Name\\s*=\\s*\"((?:[^\"\\\\]|\\\\.)*)\"\\s*$");
			if (match.Success)
			{
				name = Regex.Unescape(match.Groups[1].Value);
				if (name.Length == 0)
				{
					name = Path.GetPathRoot(Environment.CurrentDirectory);
				}
			}

			ArrayList objects = new ArrayList();
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (name != null && !string.Equals(drive.Name.TrimEnd('\\'), name.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				try
				{
					// Drives that are not ready are left out here, where WMI still lists them with
					// a null Size.
					if (!drive.IsReady) continue;
					Hashtable properties = new Hashtable();
					// DriveInfo names carry a trailing separator, such as "C:\", unlike the "C:"
					// that WMI gives.
					properties["Name"] = drive.Name;
					properties["Size"] = (ulong)drive.TotalSize;
					properties["FreeSpace"] = (ulong)drive.AvailableFreeSpace;
					objects.Add(new ManagementObject(properties));
				}
				catch (IOException)
				{
				}
			}
			return new ManagementObjectCollection(objects);
		}
	}
}
