using System;
using System.Globalization;
using System.Windows.Data;

namespace Dali.DcaApp
{
	/// <summary>
	/// Tells whether a flag is set in a mask, for the OneWay bindings of the template check boxes:
	/// values[0] is the mask (Weekdays or Tpl.Members), values[1] the flag: an enum value is the
	/// flag itself, an integer (a group's Index) a bit position. Unset values give false.
	/// </summary>
	public class FlagConverter : IMultiValueConverter
	{
		#region IMultiValueConverter
		public object Convert(object[] theValues, Type theTargetType, object theParameter, CultureInfo theCulture)
		{
			if (!(theValues[0] is IConvertible) || !(theValues[1] is IConvertible))
			{
				return false;
			}
			long mask = System.Convert.ToInt64(theValues[0], CultureInfo.InvariantCulture);
			long flag = theValues[1] is Enum
				? System.Convert.ToInt64(theValues[1], CultureInfo.InvariantCulture)
				: 1L << System.Convert.ToInt32(theValues[1], CultureInfo.InvariantCulture);
			return (mask & flag) != 0;
		}

		public object[] ConvertBack(object theValue, Type[] theTargetTypes, object theParameter, CultureInfo theCulture)
		{
			throw new NotSupportedException();
		}
		#endregion IMultiValueConverter
	}
}
