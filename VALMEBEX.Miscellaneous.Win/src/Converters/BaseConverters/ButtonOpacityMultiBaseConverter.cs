/*
 * Returns opacity 1 only when the first value is a non-empty string and the second is true. Every
 * other case returns 0.5.
 */
using System;
using System.Globalization;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    public class ButtonOpacityMultiBaseConverter : MultiValueConverterBase<ButtonOpacityMultiBaseConverter>
    {

        public override object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return 0.5;
            // Expects at least two values: a string first, then a bool.
            if (value[0] is string && !string.IsNullOrEmpty((string)value[0]) && value[1] is bool && (bool)value[1])
                return 1d;

            return 0.5;
        }
    }
}
