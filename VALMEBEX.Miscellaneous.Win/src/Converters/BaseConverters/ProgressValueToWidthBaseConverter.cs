/*
 * Expects exactly two doubles and returns their product divided by 100. For example, [40, 250]
 * gives 100. Any other input is returned as the original object array.
 */
using System;
using System.Globalization;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [System.Windows.Data.ValueConversion(typeof(double), typeof(double))]
    public class ProgressValueToWidthBaseConverter : MultiValueConverterBase<ProgressValueToWidthBaseConverter>
    {
        public override object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value.Length == 2 && value[0] is double && value[1] is double)
            {
                return ( ( (double)value[1] ) * ((double)value[0]) / 100 );
            }

            return value;
        }
    }
}
