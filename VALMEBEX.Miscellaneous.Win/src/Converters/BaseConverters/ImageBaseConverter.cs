/*
 * Converts a System.Drawing.Bitmap to a WPF ImageSource. It creates a GDI bitmap handle, builds a
 * BitmapSource from that handle, and then frees the handle with gdi32 DeleteObject. Any other
 * input, or an exception during conversion, returns null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VALMEBEX.Miscellaneous.Win.Converters.BaseConverters
{
  [ValueConversion(typeof(Bitmap), typeof(ImageSource))]
  public class ImageBaseConverter : ConverterBase<ImageBaseConverter>
  {
    public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (value == null)
      {
        return null;
      }

      ImageSource result;

      if (value is Bitmap)
      {
        var hBitmap = IntPtr.Zero;
        try
        {
          // GetHbitmap creates a new GDI object that the caller owns. The finally block frees it
          // once the BitmapSource has been built from it.
          hBitmap = ((Bitmap)value).GetHbitmap();

          var sizeOptions = BitmapSizeOptions.FromEmptyOptions();

          result = Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                                                         IntPtr.Zero,
                                                         Int32Rect.Empty,
                                                         sizeOptions);
        }
        catch (Exception)
        {
          result = null;
        }
        finally
        {
          // If GetHbitmap failed, the handle is still zero and the delete is skipped.
          if (hBitmap != IntPtr.Zero)
          {
            DeleteObject(hBitmap);
          }
        }
      }
      else
      {
        return null;
      }

      return result;
    }
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(IntPtr hObject);
  }
}
