/*
 * Upper-cases bound text with invariant culture rules, so the result does not depend on the user's
 * locale. Null becomes an empty string, and any non-string value also yields an empty string
 * rather than its own text.
 */
using System;
using System.Globalization;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Player.UI.Converters
{
    [System.Windows.Data.ValueConversion(typeof(string), typeof(string))]
    internal class UpperCaseConverter : ConverterBase<UpperCaseConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            if (value is string)
            {
                try
                {
                    return value.ToString().ToUpperInvariant();
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }

            return string.Empty;
        }
    }
}
