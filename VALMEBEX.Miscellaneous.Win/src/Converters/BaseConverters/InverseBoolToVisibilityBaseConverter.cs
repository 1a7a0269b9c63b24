/*
 * Converts a bool to a Visibility in reverse. False gives Visible. True gives Collapsed, or Hidden
 * when a string parameter contains "hidden". Null or non-bool input returns
 * DependencyProperty.UnsetValue.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class InverseBoolToVisibilityBaseConverter : ConverterBase<InverseBoolToVisibilityBaseConverter>
    {

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (value is bool)
            {
                if ((bool)value)
                {
                    if (parameter is string)
                    {
                        string param = (string)parameter;
                        // "hidden" wins when both words appear. A parameter with neither word, or
                        // a non-string parameter, falls through to Collapsed, so the "collapsed"
                        // branch gives the same result as the default.
                        if (param.Contains("hidden") || param.Contains("Hidden"))
                        {
                            return Visibility.Hidden;
                        }
                        else if (param.Contains("collapsed") || param.Contains("Collapsed"))
                        {
                            return Visibility.Collapsed;
                        }
                    }
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }

            return DependencyProperty.UnsetValue;
        }
    }
}
