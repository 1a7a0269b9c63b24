/*
 * Turns a System.Drawing bitmap, such as an album cover, into a WPF ImageSource for binding. A
 * null value is first replaced by the built-in unknown-cover image, so a missing cover still shows
 * a picture. Any non-bitmap value, or a conversion that throws, yields null.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using VALMEBEX.Miscellaneous.Win.Converters.BaseConverters;
using VALMEBEX.Player.UI.Properties;
using Bitmap = System.Drawing.Bitmap;
using ImageSource = System.Windows.Media.ImageSource;

namespace VALMEBEX.Player.UI.Converters
{
    [ValueConversion(typeof(Bitmap), typeof(ImageSource))]
    internal class AlbumCoverImageConverter : ConverterBase<AlbumCoverImageConverter>
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (null == value)
            {
                value = Resources.ImgUnknownAlbumCover;
            }

            if (value is Bitmap)
            {
                var hBit = IntPtr.Zero;
                try
                {
                    // The bitmap's GDI handle is wrapped into a BitmapSource at full size, with no
                    // palette, and the whole image is used as the source rectangle. The source holds
                    // its own copy, so the handle is deleted afterwards.
                    hBit = ((Bitmap)value).GetHbitmap();
                    var sizeOptions = BitmapSizeOptions.FromEmptyOptions();

                    return Imaging.CreateBitmapSourceFromHBitmap(hBit, IntPtr.Zero, Int32Rect.Empty, sizeOptions);
                }
                catch (Exception)
                {
                    return null;
                }
                finally
                {
                    if (hBit != IntPtr.Zero)
                    {
                        ImageBaseConverter.DeleteObject(hBit);
                    }
                }
            }
            
            return null;
        }
    }
}
