/*
 * Combines bound booleans into one bool using OR or AND, chosen by the string parameter. Adding
 * "invert" negates each input before combining. Unset inputs count as false, and any other
 * non-bool input throws ArgumentException. An empty value array, an empty parameter, or a
 * parameter naming neither operator returns null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class MultiBoolToBoolBaseConverter : MultiValueConverterBase<MultiBoolToBoolBaseConverter>
    {
        public override object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length == 0)
            {
                return null;
            }
            var param = parameter as string;
            if (string.IsNullOrEmpty(param))
            {
                return null;
            }

            bool result;
            Action<bool> accumulate;

            var invert = param.Contains("invert") || param.Contains("Invert");
            // Matched by substring and checked before "and", so a parameter containing both words
            // selects OR.
            if (param.Contains("or") || param.Contains("Or"))
            {
                result = invert;
                if (!invert)
                {
                    accumulate = (val) => result = (val || result);
                }
                else
                {
                    // Inverted OR is NOR. It starts at true and stays true only while every input
                    // is false. For example, [false, true] gives false.
                    accumulate = (val) => result = (!val && result);
                }
            }
            else if (param.Contains("and") || param.Contains("And"))
            {
                result = !invert;
                if (!invert)
                {
                    accumulate = (val) => result = (val && result);
                }
                else
                {
                    // Inverted AND is NAND. It starts at false and becomes true once any input is
                    // false.
                    accumulate = (val) => result = (!val || result);
                }
            }
            else
            {
                return null;
            }

            foreach (var value in values)
            {
                if (value == DependencyProperty.UnsetValue)
                {
                    accumulate(false);
                    continue;
                }
                if (!(value is bool))
                {
                    throw new ArgumentException("All argument values must be 'bool'");
                }

                accumulate((bool)value);
            }

            return result;
        }
    }
}
