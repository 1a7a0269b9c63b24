/*
 * An abstract image factory with one process-wide instance. InitializeImageTools keeps the first
 * instance it receives and ignores later calls, and Instance returns null until that first call.
 * The cover and download code reach the platform image code through Instance.
 */
namespace VALMEBEX.Player.Logic.Images
{
  using System.IO;

  public abstract class ImageTools
  {
    private static ImageTools _instance;

    public static void InitializeImageTools(ImageTools instance)
    {
      if (_instance == null)
      {
        _instance = instance;
      }
    }

    public static ImageTools Instance
    {
      get
      {
        return _instance;
      }
    }

    public abstract IImage CreateImageFromStream(Stream stream);

    public abstract IImage CreateImageFromFile(string path);

    public abstract bool TryCreateImageFromFile(string path, out IImage image);

    public abstract IImage CreateImageFromNative(object nativeImage);

    public abstract IImage CreateThumbnail(IImage source, int width, int height);

    public abstract void SaveImageToStream(IImage image, Stream stream);

    public abstract void SaveImageToFile(IImage image, string path);
  }
}
