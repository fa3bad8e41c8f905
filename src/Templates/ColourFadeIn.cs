namespace Dali.DcaApp.Templates
{
	#region Enum ColourFadeIn
	/// <summary>
	/// Colour fade times; the value is the time in seconds (not consecutive).
	/// </summary>
	public enum ColourFadeIn : byte
	{
		/// <summary>No fade.</summary>
		NoFade = 0,
		/// <summary>1 s.</summary>
		Fade1s = 1,
		/// <summary>2 s.</summary>
		Fade2s = 2,
		/// <summary>5 s.</summary>
		Fade5s = 5,
		/// <summary>10 s.</summary>
		Fade10s = 10,
		/// <summary>30 s.</summary>
		Fade30s = 30,
		/// <summary>60 s.</summary>
		Fade60s = 60
	}
	#endregion Enum ColourFadeIn
}
