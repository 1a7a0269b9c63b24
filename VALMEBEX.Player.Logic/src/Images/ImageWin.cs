/*
 * Wraps a non-null System.Drawing Bitmap as an IImage. Width and Height are read from the bitmap
 * on each call, while Size is captured once in the constructor.
 */
namespace VALMEBEX.Player.Logic.Images
{
  using System;
  using System.Drawing;

  public class ImageWin : IImage
  {
    private Bitmap _nativeImage;

    private ImageSize _size;

    public ImageWin(Bitmap nativeImage)
    {
      if (nativeImage == null)
      {
        throw new ArgumentNullException("nativeImage");
      }

      _nativeImage = nativeImage;
      _size = new ImageSize(_nativeImage.Width, _nativeImage.Height);
    }

    public object NativeImage
    {
      get
      {
        return _nativeImage;
      }
    }

    public int Width
    {
      get
      {
        return _nativeImage.Width;
      }
    }

    public int Height
    {
      get
      {
        return _nativeImage.Height;
      }
    }

    public ImageSize Size
    {
      get
      {
        return _size;
      }
    }
  }
}
