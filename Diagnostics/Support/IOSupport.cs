using System;
using System.IO;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// File system helpers.
	/// </summary>
	public sealed class IOSupport
	{
		private IOSupport()
		{
		}

		/// <summary>
		/// The files of one folder (not its subfolders) that match the pattern, e.g. "*.log".
		/// </summary>
		public static FileInfoEx[] GetFiles( string path, string searchPattern )
		{
			string[] names = Directory.GetFiles( path, searchPattern );
			FileInfoEx[] files = new FileInfoEx[names.Length];
			for( int c = 0; c < names.Length; c++ )
			{
				files[c] = new FileInfoEx( names[c] );
			}

			return files;
		}
	}
}
