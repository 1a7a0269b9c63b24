/*
 * Divides a double by the number in the string parameter, which is parsed with the invariant
 * culture. For example, 300 with "4" gives 75. Without a string parameter the value is returned
 * unchanged. Non-double input returns UnsetValue, and an unparseable parameter makes double.Parse
 * throw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(double), typeof(int))]
    public class PartToValueBaseConverter : ConverterBase<PartToValueBaseConverter>
    {

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is double))
            {
                return DependencyProperty.UnsetValue;
            }

            var val = (double)value;

            if (parameter == null || !(parameter is string))
            {
                return val;
            }
                
            var paramDbl = double.Parse((parameter as string), CultureInfo.InvariantCulture);

            return val / paramDbl;
        }
    }
}
