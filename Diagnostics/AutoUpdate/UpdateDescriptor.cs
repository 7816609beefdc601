using System;

namespace Brareza.Diagnostics.AutoUpdate
{
	/// <summary>
	/// One update offered by the update service: the product and version it installs, what it
	/// changes, and where its installer is downloaded from.
	/// </summary>
	[Serializable]
	public class UpdateDescriptor
	{
		private string product;
		private Version version;
		private string description;
		private string url;

		public UpdateDescriptor( string product, Version version, string description, string url )
		{
			this.product = product;
			this.version = version;
			this.description = description;
			this.url = url;
		}

		public string Product
		{
			get { return this.product; }
		}

		public Version Version
		{
			get { return this.version; }
		}

		public string Description
		{
			get { return this.description; }
		}

		public string Url
		{
			get { return this.url; }
		}
	}
}
