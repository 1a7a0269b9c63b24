/*
 * Formats a TimeSpan as minutes and seconds, or as hours, minutes and seconds when Hours is
 * nonzero. The separator is the first character of the parameter, or ':' by default. ConvertBack
 * parses the same text back. Days are dropped, since only the Hours, Minutes and Seconds
 * components are read.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(DateTime), typeof(string))]
    public class TimeSpanToStringBaseConverter : ConverterBase<TimeSpanToStringBaseConverter>
    {

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is TimeSpan))
                return null;

            var param = parameter as string;
            var splitter = string.IsNullOrEmpty(param) ? ':' : param[0];
            var timeSpan = (TimeSpan) value;

            var builder = new StringBuilder();
            // For example, 1:05:07 gives "1:05:07", while 0:05:07 gives "5:07" with the minutes
            // unpadded.
            if (timeSpan.Hours == 0)
            {
                builder.Append(timeSpan.Minutes);
            }
            else
            {
                builder.Append(timeSpan.Hours);
                builder.Append(splitter);
                if (timeSpan.Minutes < 10)
                    builder.Append('0');
                builder.Append(timeSpan.Minutes);
            }
            builder.Append(splitter);
            if (timeSpan.Seconds < 10)
                builder.Append('0');
            builder.Append(timeSpan.Seconds);

            return builder.ToString();
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var timeSpan = value as string;
            if (timeSpan == null)
                return null;

            var param = parameter as string;
            var splitter = string.IsNullOrEmpty(param) ? ':' : param[0];
            var parts = timeSpan.Split(splitter);
            // Two parts are read as minutes and seconds, and int.Parse throws on non-numeric
            // parts. Three parts fall through to TimeSpan.Parse after the separator is turned back
            // into ':'.
            if (parts.Length == 2)
                return new TimeSpan(0, int.Parse(parts[0]), int.Parse(parts[1]));

            return TimeSpan.Parse(timeSpan.Replace(splitter, ':'));
        }
    }
}
