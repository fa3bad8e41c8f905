// Stand-in for a DALI ballast (ECG) on the gateway's simulated line: its address, presence,
// capabilities and the state the gateway's commands change. Its group is the gateway's: that of
// the ECG entry (ECG_CONFIG) that names its address.
namespace Ets
{
	#region Class Ballast
	/// <summary>
	/// One ballast on the simulated DALI line.
	/// </summary>
	public class Ballast
	{
		/// <summary>
		/// Short address meaning "none".
		/// </summary>
		public const int NO_ADDRESS = 0xFF;

		/// <summary>
		/// DALI short address 0..63, or NO_ADDRESS.
		/// </summary>
		public int ShortAddress { get; set; } = NO_ADDRESS;

		/// <summary>
		/// False when the ballast is gone from the line (removed or broken).
		/// </summary>
		public bool IsPresent { get; set; } = true;

		/// <summary>
		/// True when the ballast takes colours.
		/// </summary>
		public bool IsColorCapable { get; set; }

		/// <summary>
		/// Light level 0..255.
		/// </summary>
		public byte Level { get; set; }

		/// <summary>
		/// Colour as 0xRRGGBB.
		/// </summary>
		public uint Colour { get; set; }

		/// <summary>
		/// True while the ballast blinks for identification.
		/// </summary>
		public bool IsBlinking { get; set; }

		/// <summary>
		/// True when the lamp has failed.
		/// </summary>
		public bool LampFailure { get; set; }
	}
	#endregion Class Ballast
}
