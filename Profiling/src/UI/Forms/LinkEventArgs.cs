namespace Brareza.Profiling.UI.Forms
{
	using System;

	/// <summary>A profiler:// link clicked in a report; SubUrl is the part after the scheme.</summary>
	public class LinkEventArgs : EventArgs
	{
		private string subUrl;

		public LinkEventArgs( string subUrl )
		{
			this.subUrl = subUrl;
		}

		public string SubUrl
		{
			get { return this.subUrl; }
		}
	}
}
