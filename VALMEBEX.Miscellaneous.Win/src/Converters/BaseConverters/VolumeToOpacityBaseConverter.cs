/*
 * Maps a double volume to an opacity by dividing it by 100. Parameter modes split the scale into
 * halves. Null or non-double input returns the int 0, not a double.
 */
using System;
using System.Windows.Data;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
    [ValueConversion(typeof(double), typeof(double))]
    public class VolumeToOpacityBaseConverter : ConverterBase<VolumeToOpacityBaseConverter>
    {

        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return 0;
            }

            if (value is double)
            {
                var val = (double)value;
                var param = parameter as string;

                if (param != null)
                {
                    switch (param)
                    {
                        // "BottomHalf" doubles the scale below 50 (for example, 30 gives 0.6) and
                        // returns the int 1 from 50 upward. "TopHalf" uses val/100, and any other
                        // string returns 0.
                        case "BottomHalf":
                            if (val >= 50)
                            {
                                return 1;
                            }
                            break;

                        case "TopHalf":
                            return val / 100;

                        default:
                            return 0;
                    }

                    return val * 2 / 100;
                }
                return val / 100;
            }

            return 0;
        }
    }
}
