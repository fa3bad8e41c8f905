using System.Globalization;
using System.Xml;
using ColorPicker.Base;

namespace Dali.DcaApp
{
	#region Class Utils
	/// <summary>
	/// Conversions between colour values and the gateway's property data.
	/// </summary>
	public static class Utils
	{
		#region Public methods
		/// <summary>
		/// The colour as property value: the value itself for None, 0xRRGGBB for RGB.
		/// </summary>
		public static uint ColorToProperty(ColorValue theColor)
		{
			if (theColor.CurrentType == ColorValueType.RGB)
			{
				return ((uint)theColor.R << 16) | ((uint)theColor.G << 8) | theColor.B;
			}
			return (uint)theColor.Value;
		}

		/// <summary>
		/// The extended command that sends a colour of theType: SetValue for None, SetColour for RGB.
		/// </summary>
		public static ETSParameters.DeviceExtCommand ToDeviceExtCommand(ColorValueType theType)
		{
			return theType == ColorValueType.RGB
				? ETSParameters.DeviceExtCommand.SetColour
				: ETSParameters.DeviceExtCommand.SetValue;
		}
		#endregion Public methods

		#region Internal methods
		/// <summary>
		/// Reads an integer attribute (invariant culture); theDefault when it is missing or invalid.
		/// </summary>
		internal static int ReadIntAttribute(XmlElement theElement, string theName, int theDefault)
		{
			int theValue;
			return int.TryParse(theElement.GetAttribute(theName), NumberStyles.Integer, CultureInfo.InvariantCulture, out theValue)
				? theValue
				: theDefault;
		}
		#endregion Internal methods
	}
	#endregion Class Utils
}
