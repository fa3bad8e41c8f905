namespace Dali.DcaApp.Templates
{
	#region Enum TplFunc
	/// <summary>
	/// Function of a template command. The numbers are the gateway's DeviceExtCommand codes.
	/// </summary>
	public enum TplFunc : byte
	{
		/// <summary>Sets the level as a percentage (0..100).</summary>
		SetValue = 0,
		/// <summary>Sets an RGB colour.</summary>
		SetColour = 1,
		/// <summary>Synchronizes the colour of the members.</summary>
		SyncColour = 2
	}
	#endregion Enum TplFunc
}
