namespace Brareza.Profiling {
	using System;


	#region FilterMatch Enum
	/// <summary>
	/// Enumeration return codes from Filter classes.
	/// </summary>
	public enum FilterMatch {
		/// <summary>
		/// Match! Allow processing of the data.
		/// </summary>
		Allow,

		/// <summary>
		/// Match. Prevent processing of the data.
		/// </summary>
		Deny,

		/// <summary>
		/// No match. Pass the data through to the next Filter object.
		/// </summary>
		Passthrough
	}
	#endregion
}
