namespace Dali.DcaApp.Templates
{
	#region Enum ValueFadeIn
	/// <summary>
	/// The 16 DALI fade-time codes used when a level is set.
	/// </summary>
	public enum ValueFadeIn : byte
	{
		/// <summary>No fade.</summary>
		NoFade = 0,
		/// <summary>0.7 s.</summary>
		Fade0_7s = 1,
		/// <summary>1.0 s.</summary>
		Fade1_0s = 2,
		/// <summary>1.4 s.</summary>
		Fade1_4s = 3,
		/// <summary>2.0 s.</summary>
		Fade2_0s = 4,
		/// <summary>2.8 s.</summary>
		Fade2_8s = 5,
		/// <summary>4.0 s.</summary>
		Fade4_0s = 6,
		/// <summary>5.7 s.</summary>
		Fade5_7s = 7,
		/// <summary>8.0 s.</summary>
		Fade8_0s = 8,
		/// <summary>11.3 s.</summary>
		Fade11_3s = 9,
		/// <summary>16.0 s.</summary>
		Fade16_0s = 10,
		/// <summary>22.6 s.</summary>
		Fade22_6s = 11,
		/// <summary>32.0 s.</summary>
		Fade32_0s = 12,
		/// <summary>45.3 s.</summary>
		Fade45_3s = 13,
		/// <summary>64.0 s.</summary>
		Fade64_0s = 14,
		/// <summary>90.5 s.</summary>
		Fade90_5s = 15
	}
	#endregion Enum ValueFadeIn
}
