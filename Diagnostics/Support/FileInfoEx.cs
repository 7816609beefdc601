using System;
using System.IO;

namespace Brareza.Diagnostics.Support
{
	/// <summary>
	/// A snapshot of a file's name, size and write times, taken once when it is created, so that
	/// sorting and comparing many files does not go back to the file system.
	/// </summary>
	public class FileInfoEx
	{
		private string fullName;
		private bool exists;
		private long length;
		private DateTime lastWriteTimeUtc;

		public FileInfoEx( string fileName )
		{
			FileInfo info = new FileInfo( fileName );
			this.fullName = info.FullName;
			this.exists = info.Exists;
			if( this.exists )
			{
				this.length = info.Length;
				this.lastWriteTimeUtc = info.LastWriteTimeUtc;
			}
		}

		public string FullName
		{
			get { return this.fullName; }
		}

		public bool Exists
		{
			get { return this.exists; }
		}

		/// <summary>
		/// The size in bytes; 0 when the file does not exist.
		/// </summary>
		public long Length
		{
			get { return this.length; }
		}

		public DateTime LastWriteTimeUtc
		{
			get { return this.lastWriteTimeUtc; }
		}

		public DateTime LastWriteTime
		{
			get { return this.lastWriteTimeUtc.ToLocalTime(); }
		}

		public override string ToString()
		{
			return this.fullName;
		}
	}
}
