/*
 * Shows an element only when the bound selected index equals the integer parsed from the converter
 * parameter string. It collapses the element for a null value or any other index; for example,
 * parameter "2" makes index 2 Visible and index 0 Collapsed.
 */
using System;
using System.Globalization;
using System.Windows;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Player.UI.Converters
{
    [System.Windows.Data.ValueConversion(typeof(int), typeof(Visibility))]
    public class SelectedIndexToVisibilityBaseConverter : ConverterBase<SelectedIndexToVisibilityBaseConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return Visibility.Collapsed;
            }
            var val = (int)value;
            var param = int.Parse((string)parameter);

            return (val == param) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
