// Stand-in for the colour picker library's colour value: a plain number (a level or percent) or an
// RGB colour, with a TypeConverter to and from text so the views can bind it to text boxes.
using System;
using System.ComponentModel;
using System.Globalization;


namespace ColorPicker.Base
{
	#region Enum ColorValueType
	/// <summary>
	/// What a ColorValue holds.
	/// </summary>
	public enum ColorValueType
	{
		/// <summary>A plain number, no colour.</summary>
		None = 0,
		/// <summary>An RGB colour.</summary>
		RGB = 1
	}
	#endregion Enum ColorValueType

	#region Class ColorValue
	/// <summary>
	/// An immutable number or RGB colour with value equality; text form "75" or "#RRGGBB".
	/// </summary>
	[TypeConverter(typeof(ColorValueConverter))]
	public sealed class ColorValue : IEquatable<ColorValue>
	{
		#region Attributes
		private readonly ColorValueType mType;
		private readonly int mValue;
		#endregion Attributes

		#region Construction
		/// <summary>
		/// The plain number theValue.
		/// </summary>
		public ColorValue(int theValue)
		{
			mType = ColorValueType.None;
			mValue = theValue;
		}

		/// <summary>
		/// The RGB colour theRed, theGreen, theBlue.
		/// </summary>
		public ColorValue(byte theRed, byte theGreen, byte theBlue)
		{
			mType = ColorValueType.RGB;
			mValue = theRed << 16 | theGreen << 8 | theBlue;
		}
		#endregion Construction

		#region Properties
		/// <summary>
		/// None for a plain number, RGB for a colour.
		/// </summary>
		public ColorValueType CurrentType => mType;

		/// <summary>
		/// The number, or 0xRRGGBB for a colour.
		/// </summary>
		public int Value => mValue;

		/// <summary>
		/// Red part (0 for a plain number).
		/// </summary>
		public byte R => mType == ColorValueType.RGB ? (byte)(mValue >> 16) : (byte)0;

		/// <summary>
		/// Green part (0 for a plain number).
		/// </summary>
		public byte G => mType == ColorValueType.RGB ? (byte)(mValue >> 8) : (byte)0;

		/// <summary>
		/// Blue part (0 for a plain number).
		/// </summary>
		public byte B => mType == ColorValueType.RGB ? (byte)mValue : (byte)0;
		#endregion Properties

		#region Public methods
		/// <summary>
		/// "75" for a number, "#RRGGBB" for a colour.
		/// </summary>
		public override string ToString()
		{
			return mType == ColorValueType.RGB
				? string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", R, G, B)
				: mValue.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Reads the text form of ToString; throws FormatException when theText is neither.
		/// </summary>
		public static ColorValue Parse(string theText)
		{
			if (theText == null)
			{
				throw new ArgumentNullException(nameof(theText));
			}
			string text = theText.Trim();
			if (text.StartsWith("#", StringComparison.Ordinal))
			{
				int rgb;
				if (text.Length != 7 || !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb))
				{
					throw new FormatException("'" + theText + "' is not a colour #RRGGBB.");
				}
				return new ColorValue((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
			}
			return new ColorValue(int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// True when theOther has the same type and value.
		/// </summary>
		public bool Equals(ColorValue theOther)
		{
			return !ReferenceEquals(theOther, null) && mType == theOther.mType && mValue == theOther.mValue;
		}

		/// <summary>
		/// Value equality.
		/// </summary>
		public override bool Equals(object theOther)
		{
			return Equals(theOther as ColorValue);
		}

		/// <summary>
		/// Hash of type and value.
		/// </summary>
		public override int GetHashCode()
		{
			return HashCode.Combine(mType, mValue);
		}
		#endregion Public methods
	}
	#endregion Class ColorValue

	#region Class ColorValueConverter
	/// <summary>
	/// Converts a ColorValue to and from its text form.
	/// </summary>
	public class ColorValueConverter : TypeConverter
	{
		/// <summary>
		/// Text converts to a ColorValue.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext theContext, Type theSourceType)
		{
			return theSourceType == typeof(string) || base.CanConvertFrom(theContext, theSourceType);
		}

		/// <summary>
		/// A ColorValue converts to text.
		/// </summary>
		public override bool CanConvertTo(ITypeDescriptorContext theContext, Type theDestinationType)
		{
			return theDestinationType == typeof(string) || base.CanConvertTo(theContext, theDestinationType);
		}

		/// <summary>
		/// Parses text into a ColorValue.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue)
		{
			string text = theValue as string;
			return text != null ? ColorValue.Parse(text) : base.ConvertFrom(theContext, theCulture, theValue);
		}

		/// <summary>
		/// Writes a ColorValue as text.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext theContext, CultureInfo theCulture, object theValue, Type theDestinationType)
		{
			if (theDestinationType == typeof(string) && theValue is ColorValue)
			{
				return theValue.ToString();
			}
			return base.ConvertTo(theContext, theCulture, theValue, theDestinationType);
		}
	}
	#endregion Class ColorValueConverter
}
