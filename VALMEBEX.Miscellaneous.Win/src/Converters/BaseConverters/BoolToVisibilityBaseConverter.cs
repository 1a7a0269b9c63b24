/*
 * Converts a bool to a Visibility. True gives Visible, and false gives Collapsed, or Hidden when
 * requested. A string parameter may contain "invert" to swap the outcomes, and "hidden" or
 * "collapsed" to pick the value used for false. Null or non-bool input returns
 * DependencyProperty.UnsetValue.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BoolToVisibilityBaseConverter : ConverterBase<BoolToVisibilityBaseConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return DependencyProperty.UnsetValue;
            }

            if (value is bool)
            {
                var invert = false;
                var visibility = Visibility.Collapsed;

                var param = parameter as string;

                if (null != param)
                {
                    invert = param.Contains("invert") || param.Contains("Invert");
                    // "hidden" is tested first, so a parameter that names both picks Hidden.
                    if (param.Contains("hidden") || param.Contains("Hidden"))
                        visibility = Visibility.Hidden;
                    else if (param.Contains("collapsed") || param.Contains("Collapsed"))
                        visibility = Visibility.Collapsed;
                }
                
                // XOR with invert. For example, true with "Invert" gives false here, so the chosen
                // non-visible value is returned.
                if ((bool)value ^ invert)
                {
                    return Visibility.Visible;
                }
                return visibility;
            }
            
            return DependencyProperty.UnsetValue;
        }
    }
}
