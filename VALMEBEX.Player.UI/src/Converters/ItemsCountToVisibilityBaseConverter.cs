/*
 * Decides whether a list-related element is visible from a multi-binding of four values: item
 * count, threshold, a show-only-above-threshold flag and a hide-below-threshold flag. A null among
 * the first three values, or an unset third value, collapses the element.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Player.UI.Converters
{
    [ValueConversion(typeof(int), typeof(Visibility))]
    public class ItemsCountToVisibilityBaseConverter : MultiValueConverterBase<ItemsCountToVisibilityBaseConverter>
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] == null || values[1] == null || values[2] == null || Equals(values[2], DependencyProperty.UnsetValue))
            {
                return Visibility.Collapsed;
            }
            var count = (int) values[0];
            var minItemsCount = (int) values[1];
            var shouldBeVisibleOnFewItems = (bool) values[2];


            // Example: count 2 and threshold 3 with the fourth flag true collapses the element.
            // With the fourth flag false and the third flag true, count 3 still collapses, because
            // that test is strictly greater-than.
            if ((bool) values[3] && count < minItemsCount)
            {
                return Visibility.Collapsed;
            }
            if (shouldBeVisibleOnFewItems)
            {
                return (count > minItemsCount) ? Visibility.Visible : Visibility.Collapsed;
            }
            return Visibility.Visible;
        }
    }
}
