/*
 * Downloads an image through WebHelper with a configurable number of attempts and timeouts, and
 * decodes it with the registered ImageTools. Download returns null for a null or empty URL and for
 * any failure in fetching or decoding, so callers check for null instead of catching exceptions.
 */
namespace VALMEBEX.Player.Logic.Images
{
  using System;
  using System.IO;

  using VALMEBEX.Miscellaneous.Tools;

  public class ImageDownloader : IImageDownloader
  {
    /// <summary>
    /// Default attempt count and timeouts for the parameterless constructor; the three-argument
    /// constructor passes its values to WebHelper without checks.
    /// </summary>
    public const int MaxAttemptCount = 3;

    public const int DownloadResponseTimeout = 5000;

    public const int DownloadContentTimeout = 10000;

    private int _maxAttemptCount;

    private int _responseTimeout;

    private int _downloadContentTimeout;

    public ImageDownloader()
      : this(MaxAttemptCount, DownloadResponseTimeout, DownloadContentTimeout)
    {
    }

    public ImageDownloader(int maxAttemptsCount, int responseTimeout, int downloadContentTimeout)
    {
      _maxAttemptCount = maxAttemptsCount;
      _responseTimeout = responseTimeout;
      _downloadContentTimeout = downloadContentTimeout;
    }

    public IImage Download(string url)
    {
      IImage image = null;

      if (string.IsNullOrEmpty(url))
      {
        return image;
      }

      try
      {
        var webContext = new WebHelper.WebContext
                           {
                             ResponseTimeout = _responseTimeout,
                             ReadWriteTimeout = _downloadContentTimeout,
                             AttemptionsCount = _maxAttemptCount
                           };

        // The bitmap reads its stream for as long as it lives, so the stream is left open.
        var stream = new MemoryStream(WebHelper.GetAllWebContentAsBytes(url, webContext));
        image = ImageTools.Instance.CreateImageFromStream(stream);
      }
      catch (Exception)
      {
      }

      return image;
    }
  }
}
