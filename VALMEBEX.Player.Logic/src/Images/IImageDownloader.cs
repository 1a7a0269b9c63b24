/*
 * Declares fetching an image by URL and returning it as an IImage.
 */
namespace VALMEBEX.Player.Logic.Images
{
    public interface IImageDownloader
    {
        IImage Download(string url);
    }
}
