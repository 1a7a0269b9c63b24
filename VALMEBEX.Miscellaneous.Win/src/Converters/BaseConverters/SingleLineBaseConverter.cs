/*
 * Returns the text up to its first newline. If there is no newline, or it sits at index 0, the
 * whole string is returned. Null returns null, and a non-string value makes the cast throw.
 */
using System;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
  public class SingleLineBaseConverter : ConverterBase<SingleLineBaseConverter>
  {
    public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var valString = (string)value;

      if (valString == null) return null;

      var nlIndexOf = valString.IndexOf('\n');

      return ((nlIndexOf <= 0) ? valString : valString.Substring(0, nlIndexOf));
    }
  }
}
