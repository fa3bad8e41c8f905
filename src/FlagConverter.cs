using System;
using System.Globalization;
using System.Windows.Data;

namespace Dali.DcaApp
{
	/// <summary>
	/// Tells whether a flag is set in a bit mask, for OneWay MultiBindings on check boxes:
	/// values[0] is the mask (an enum such as Weekdays or an integer such as Tpl.Members),
	/// values[1] the flag: an enum value is used as the flag itself, an integer as a bit position
	/// (bit g of Tpl.Members = the group with Index g). Unresolved or unusable values give false.
	/// </summary>
	public class FlagConverter : IMultiValueConverter
	{
		#region IMultiValueConverter
		public object Convert(object[] theValues, Type theTargetType, object theParameter, CultureInfo theCulture)
		{
			if (theValues == null || theValues.Length < 2 || !(theValues[0] is IConvertible) || !(theValues[1] is IConvertible))
			{
				return false;
			}

			try
			{
				ulong mask = ToBits(theValues[0]);
				ulong flag;
				if (theValues[1] is Enum)
				{
					flag = ToBits(theValues[1]);
				}
				else
				{
					int position = System.Convert.ToInt32(theValues[1], CultureInfo.InvariantCulture);
					if (position < 0 || position > 63)
					{
						return false;
					}
					flag = 1UL << position;
				}
				return flag != 0 && (mask & flag) == flag;
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				// A converter's exception is not caught by the binding engine: show unchecked instead.
				return false;
			}
		}

		public object[] ConvertBack(object theValue, Type[] theTargetTypes, object theParameter, CultureInfo theCulture)
		{
			throw new NotSupportedException();
		}
		#endregion IMultiValueConverter

		#region Private methods
		/// <summary>
		/// The value's bits as an unsigned number (an enum through its underlying value).
		/// </summary>
		private static ulong ToBits(object theValue)
		{
			return unchecked((ulong)System.Convert.ToInt64(theValue, CultureInfo.InvariantCulture));
		}
		#endregion Private methods
	}
}
