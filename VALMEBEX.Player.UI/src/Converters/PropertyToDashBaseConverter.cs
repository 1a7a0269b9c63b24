/*
 * Yields an em-dash separator with spaces around it whenever the bound value is present. It yields
 * an empty string for null or for an empty string, so the separator shows only when there is a
 * value to separate.
 */
using System;
using System.Globalization;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Player.UI.Converters
{
    [System.Windows.Data.ValueConversion(typeof(int), typeof(int))]
    public class PropertyToDashBaseConverter : ConverterBase<PropertyToDashBaseConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return string.Empty;
            }
            if (value is string && string.IsNullOrEmpty((string) value))
            {
                return string.Empty;
            }

            return " — ";
        }
    }
}
