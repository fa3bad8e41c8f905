using System;

namespace Dali.DcaApp.Templates
{
	#region Enum Weekdays
	/// <summary>
	/// Days on which a template command runs (one bit per day).
	/// </summary>
	[Flags]
	public enum Weekdays : byte
	{
		/// <summary>Monday.</summary>
		Monday = 1,
		/// <summary>Tuesday.</summary>
		Tuesday = 2,
		/// <summary>Wednesday.</summary>
		Wednesday = 4,
		/// <summary>Thursday.</summary>
		Thursday = 8,
		/// <summary>Friday.</summary>
		Friday = 16,
		/// <summary>Saturday.</summary>
		Saturday = 32,
		/// <summary>Sunday.</summary>
		Sunday = 64
	}
	#endregion Enum Weekdays
}
