using System;
using System.Diagnostics;
using System.IO;

namespace Brareza.Profiling.Framework.Modules
{
	/// <summary>
	/// Opens the member of a stack trace line in the decompiler, an outside program: Reflector.exe
	/// in the program's folder, beside Profiler.exe. Without it the decompiler is not available.
	/// </summary>
	public class ReflectorModule
	{
		public const string ModuleName = "Reflector";

		private string ReflectorPath
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Reflector.exe"); }
		}

		public bool ReflectorAvailable
		{
			get { return File.Exists(ReflectorPath); }
		}

		/// <summary>
		/// Starts the decompiler with the member a stack trace line names, e.g. "Web.Page.Render"
		/// for "at Web.Page.Render (System.String name) in Page.cs:12".
		/// </summary>
		public void StartReflector(string memberName)
		{
			string member = memberName.Trim();
			if (member.StartsWith("at "))
				member = member.Substring(3);
			int parameters = member.IndexOf('(');
			if (parameters >= 0)
				member = member.Substring(0, parameters);
			Process.Start(ReflectorPath, "\"" + member.Trim() + "\"");
		}
	}
}
