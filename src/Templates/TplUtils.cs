using System;

namespace Dali.DcaApp.Templates
{
	#region Class TplUtils
	/// <summary>
	/// Maps fade-time values to their positions in the combos, which list Enum.GetValues order.
	/// </summary>
	public static class TplUtils
	{
		#region Public methods
		/// <summary>
		/// Position of a colour fade time in Enum.GetValues order, -1 when it is not defined.
		/// </summary>
		public static int CEnum2Index(ColourFadeIn theValue)
		{
			return Array.IndexOf(Enum.GetValues(typeof(ColourFadeIn)), theValue);
		}

		/// <summary>
		/// Position of a value fade time in Enum.GetValues order, -1 when it is not defined.
		/// </summary>
		public static int VEnum2Index(ValueFadeIn theValue)
		{
			return Array.IndexOf(Enum.GetValues(typeof(ValueFadeIn)), theValue);
		}
		#endregion Public methods
	}
	#endregion Class TplUtils
}
