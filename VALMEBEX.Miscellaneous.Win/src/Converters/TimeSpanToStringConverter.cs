/*
 * Formats a TimeSpan using the parameter as a TimeSpan format string, or the default ToString when
 * there is no parameter. ConvertBack parses text back with ParseExact, using the same format and
 * the binding culture. Non-TimeSpan input and non-string text return null. Text that does not
 * match the format makes the parse call throw.
 */
using System;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters
{
    [ValueConversion(typeof(DateTime), typeof(string))]
    public class TimeSpanToStringConverter : IValueConverter
    {
        public object Convert(object value,
                             Type targetType,
                             object parameter,
                             System.Globalization.CultureInfo culture)
        {
            if (!(value is TimeSpan))
                return null;

            var timeSpan = (TimeSpan)value;

            var param = parameter as string;
            if (param != null)
                return timeSpan.ToString(param);

            return timeSpan.ToString();
        }

        public object ConvertBack(object value,
                                 Type targetType,
                                 object parameter,
                                 System.Globalization.CultureInfo culture)
        {
            var timeSpan = value as string;
            if (timeSpan == null)
                return null;

            var param = parameter as string;
            if (param != null)
                return TimeSpan.ParseExact(timeSpan, param, culture);

            return TimeSpan.Parse(timeSpan);
        }
    }
}
