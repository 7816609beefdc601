namespace Brareza.Profiling
{
	/// <summary>
	/// CoolDown and ZeroImpact still count as enabled. Only Disabled turns trace processing off.
	/// </summary>
	public enum ServiceBufferState
	{
		/// <summary>Trace processing is disabled and is immediately released.</summary>
		Disabled,

		/// <summary>Trace processing is enabled.</summary>
		Enabled,

		/// <summary>Trace processing is enabled, but temporarily disabled to Bleed off high frequency processing.</summary>
		CoolDown,

		/// <summary>Trace processing is enabled, but trace data is discarded as fast as we can handle it. This is essentially "normal" due to the nature of our processing.</summary>
		ZeroImpact,
	}
}
