namespace Dali.DcaApp.Scenes
{
	#region Enum SettingFlags
	/// <summary>
	/// Which parts of a scene item the scene sets.
	/// </summary>
	public enum SettingFlags
	{
		/// <summary>Sets value and colour.</summary>
		SetBoth = 0,
		/// <summary>Keeps the value, sets only the colour.</summary>
		KeepValue = 1,
		/// <summary>Keeps the colour, sets only the value.</summary>
		KeepColor = 2
	}
	#endregion Enum SettingFlags
}
