using System;
using System.Windows;
using System.Windows.Data;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Miscellaneous.Win.Converters
{
    [ValueConversion(typeof(double), typeof(string))]
    public class MegabyteSizeConverter : ConverterBase<MegabyteSizeConverter>
    {
        /// <summary>
        /// Converts the Value to a string.
        /// </summary>
        /// <param name="value">The double value to be converted.</param>
        /// <param name="targetType">This parameter is not used.</param>
        /// <param name="parameter">Parameter as a string.</param>
        /// <param name="culture">The culture of the conversion.</param>
        /// <returns>The size in megabytes</returns>
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            string sizeAsString = null;

            if (value is double && parameter is string)
            {
                double size = (((double)value) / 1024 / 1024);

                try
                {
                    sizeAsString = string.Format(parameter as string, size);
                }
                catch (Exception)
                {
                    return DependencyProperty.UnsetValue;
                }
            }

            return sizeAsString;
        }
    }
}
