/*
 * Turns a selected index into true when it equals the integer written as text in the converter
 * parameter, and into false for a null value. A parameter that is not a string holding an integer
 * makes the cast or int.Parse throw.
 */
using System;
using System.Globalization;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;

namespace VALMEBEX.Player.UI.Converters
{
    [System.Windows.Data.ValueConversion(typeof(int), typeof(bool))]
    internal class SelectedIndexToBoolConverter : ConverterBase<SelectedIndexToBoolConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return false;
            }
            var val = (int)value;
            var param = int.Parse((string)parameter);

            return (val==param);
        }
    }
}
