/*
 * Returns opacity 1d for a non-empty string. Null, an empty string or any non-string value returns
 * 0.5.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(string), typeof(double))]
    public class IsCurrentTrackToOpacityBaseConverter : ConverterBase<IsCurrentTrackToOpacityBaseConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return 0.5;
            if (value is string && !string.IsNullOrEmpty((string)value))
                return 1d;

            return 0.5;
        }
    }
}
