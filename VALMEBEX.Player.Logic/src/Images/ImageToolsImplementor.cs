/*
 * Implements the image factory with System.Drawing bitmaps, wrapping each result in ImageWin so
 * callers see only IImage and reach the Bitmap through NativeImage.
 */
namespace VALMEBEX.Player.Logic.Images
{
  using System;
  using System.Drawing;
  using System.IO;

  public class ImageToolsImplementor : ImageTools
  {
    public override IImage CreateImageFromStream(Stream stream)
    {
      return new ImageWin(new Bitmap(stream));
    }

    public override IImage CreateImageFromFile(string path)
    {
      return new ImageWin(new Bitmap(path));
    }

    public override IImage CreateImageFromNative(object nativeImage)
    {
      return new ImageWin((Bitmap)nativeImage);
    }

    public override void SaveImageToStream(IImage image, Stream stream)
    {
      var nativeBitmap = (Bitmap)image.NativeImage;
      // Always writes PNG, whatever format the source had.
      nativeBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
    }

    public override void SaveImageToFile(IImage image, string path)
    {
      var nativeBitmap = (Bitmap)image.NativeImage;
      nativeBitmap.Save(path);
    }

    public override IImage CreateThumbnail(IImage source, int width, int height)
    {
      // Scales to exactly width by height; callers such as FitBitmapToDesiredSize work out the
      // aspect-preserving size first.
      return new ImageWin(((Bitmap)source.NativeImage).GetThumbnailImage(width, height, () => true, IntPtr.Zero) as Bitmap);
    }

    /// <summary>
    /// Returns false with image left null on FileNotFoundException or ArgumentException; any other
    /// exception propagates.
    /// </summary>
    public override bool TryCreateImageFromFile(string path, out IImage image)
    {
      image = null;
      
      try
      {
        image = new ImageWin(new Bitmap(path));
        return true;
      }
      catch (FileNotFoundException)
      {
        return false;
      }
      catch (ArgumentException)
      {
        return false;
      }
    }
  }
}
