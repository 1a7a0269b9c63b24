/*
 * Fills in missing album covers for the albums of the current search result, in the background and
 * a few at a time. Setting SearchResult or IsEnabled, or an add, replace or reset in the result's
 * album list, calls ScheduleTasks, which starts a worker for each album whose Cover is null until
 * the concurrency limit is reached. Each worker takes the album's stored cover URLs or queries the
 * album.getinfo web service as JSON. It then downloads the normal-size image and scales it to
 * DesiredSize. The outcome is applied on the GUI thread, where the slot is also freed and the next
 * album is scheduled.
 */
namespace VALMEBEX.Player.Logic.Covers
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Threading;
  using System.Threading.Tasks;

  using VALMEBEX.Player.Logic.Images;
  using VALMEBEX.Player.Logic.Models;
  using VALMEBEX.Player.Logic.Threading;

  using SharpJSON;

  public class AlbumCoverValidationManager : IAlbumCoverValidator
  {
    /// <summary>
    /// Number of tries for the description request in DownloadDescriptionData; failures before the
    /// last are ignored and the last one is rethrown.
    /// </summary>
    public const int MaxAttemptCount = 3;

    /// <summary>
    /// Set as HttpWebRequest.Timeout, in milliseconds, so the service has 5 seconds to respond.
    /// </summary>
    public const int DownloadResponseTimeout = 5000;

    /// <summary>
    /// Set as HttpWebRequest.ReadWriteTimeout, in milliseconds, for reading the response body.
    /// </summary>
    public const int DownloadContentTimeout = 10000;

    /// <summary>
    /// Preference order for the normal cover: the first size in this list that the reply contains
    /// wins, so medium beats large, and small is used only when nothing else is present.
    /// </summary>
    private static readonly string[] NormalImageSizesOrder = new[]
      {
        "medium",
        "large",
        "extralarge",
        "mega",
        "small"
      };

    /// <summary>
    /// Preference order for the large cover URL, favouring extralarge, then mega.
    /// </summary>
    private static readonly string[] LargImageSizesOrder = new[]
      {
        "extralarge",
        "mega",
        "large",
        "medium",
        "small"
      };

    /// <summary>
    /// Not checked by the constructor; it is formatted into every request URL as given.
    /// </summary>
    private readonly string _lastFmApiKey;

    private const string LastFmArgumentsTemplate = "method=album.getinfo&artist={0}&album={1}";

    /// <summary>
    /// {0} takes the filled argument template and {1} the API key; format=json is why the reply is
    /// parsed with JSONObject.
    /// </summary>
    private const string LastFmRequestTemplate = "http://ws.audioscrobbler.com/2.0/?{0}&api_key={1}&format=json";
    
    private SearchResult _searchResult;

    private IImage _defaultImage;

    private ImageDownloader _imageDownloader;
    
    private bool _isEnabled;

    /// <summary>
    /// Counts workers that have started and not yet reported; ScheduleTasks increments it, and the
    /// success or error handler decrements it.
    /// </summary>
    private int _activeDownloads;

    private int _maxSimultaneousDownloads;

    /// <summary>
    /// Albums being worked on, which keeps an album with a still-null Cover from being picked a
    /// second time while its fetch runs.
    /// </summary>
    private List<Album> _currentAlbums;

    /// <summary>
    /// Throws when defaultImage is null or when maxSimultaneousDownloads is zero or negative.
    /// </summary>
    public AlbumCoverValidationManager(IImage defaultImage, string lastFmApiKey, int maxSimultaneousDownloads = 3)
    {
      if (defaultImage == null)
      {
        throw new ArgumentNullException("defaultImage");
      }

      _lastFmApiKey = lastFmApiKey;

      if (maxSimultaneousDownloads <= 0)
      {
        throw new ArgumentOutOfRangeException("maxSimultaneousDownloads");
      }

      _defaultImage = defaultImage;
      _maxSimultaneousDownloads = maxSimultaneousDownloads;
      _currentAlbums = new List<Album>();
      _imageDownloader = new ImageDownloader();
    }

    /// <summary>
    /// Bounding box for downloaded covers; null keeps the downloaded size. It is read on the worker
    /// thread as each cover is fitted.
    /// </summary>
    public ImageSize? DesiredSize { get; set; }
    
    public SearchResult SearchResult
    {
      get
      {
        return _searchResult;
      }

      set
      {
        // Returning early for the same instance keeps the handler from being attached twice.
        if (ReferenceEquals(_searchResult, value))
        {
          return;
        }

        // Detaching from the old album list stops its later changes from triggering scheduling.
        if (_searchResult != null)
        {
          _searchResult.Albums.CollectionChanged -= OnResultsCollectionChanged;
        }

        _searchResult = value;
        if (_searchResult != null)
        {
          _searchResult.Albums.CollectionChanged += OnResultsCollectionChanged;
        }

        ScheduleTasks();
      }
    }

    public bool IsEnabled
    {
      get
      {
        return _isEnabled;
      }

      set
      {
        if (_isEnabled == value)
        {
          return;
        }

        _isEnabled = value;
        // Disabling cancels nothing: workers that have already started still finish and report.
        if (_isEnabled)
        {
          ScheduleTasks();
        }
      }
    }

    private void OnResultsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      // Remove and Move bring in no albums that need covers, so they are ignored.
      if (args.Action == NotifyCollectionChangedAction.Add
          || args.Action == NotifyCollectionChangedAction.Replace
          || args.Action == NotifyCollectionChangedAction.Reset)
      {
        ScheduleTasks();
      }
    }

    private void ScheduleTasks()
    {
      if (_searchResult == null || !_isEnabled)
      {
        return;
      }

      // Example: with a limit of 3 and five uncovered albums, the loop starts the first three and
      // stops; each completion then starts one more.
      while (_activeDownloads < _maxSimultaneousDownloads)
      {
        // Picks the first album in list order that has no cover and is not in progress; a failed
        // album receives the default image, so it is not picked again.
        var albumToValidate = _searchResult.Albums.FirstOrDefault(
          x => x.Cover == null && !_currentAlbums.Contains(x));

        if (albumToValidate == null)
        {
          break;
        }

        // Recorded before the task starts so the next pass of the loop skips it.
        _currentAlbums.Add(albumToValidate);

        ++_activeDownloads;
        StartAlbumCoverValidation(albumToValidate);
      }
    }

    private void StartAlbumCoverValidation(Album albumToValidate)
    {
      // Runs on the default thread-pool scheduler instead of the caller's context, so the web
      // calls never block the GUI thread.
      new TaskFactory(TaskScheduler.Default).StartNew(() => ValidateAlbumCover(albumToValidate));
    }

    private void ValidateAlbumCover(Album albumToValidate)
    {
      try
      {
        string url;
        string largeUrl;
        IImage cover = GetCover(albumToValidate, out url, out largeUrl);

        // A null image, from a failed download or a missing URL, becomes an exception so the catch
        // applies the default image.
        if (cover == null)
        {
          throw new Exception(string.Format("Can not fetch cover url for album {0}", albumToValidate.Name));
        } 
      
        ProcessCoverValidationSuccess(albumToValidate, cover, url, largeUrl);
      }
      catch (Exception)
      {
        // Any failure, including URL lookup and JSON parsing, goes to the error path so the slot
        // is released.
        ProcessCoverValidationError(albumToValidate);
      }
    }

    private void ProcessCoverValidationSuccess(
      Album album, IImage cover, string coverUrl, string largeCoverUrl)
    {
      // Re-posts itself to the GUI thread, so album properties and the shared bookkeeping are
      // changed there; the dispatched call passes this check and runs the body.
      if (!ReferenceEquals(Thread.CurrentThread, GuiThreadDispatcher.Instance.GuiThread))
      {
        GuiThreadDispatcher.Instance.RequestGuiThreadAction(
          () => ProcessCoverValidationSuccess(album, cover, coverUrl, largeCoverUrl));
        return;
      }

      try
      {
        album.Cover = cover;
        album.CoverUrl = coverUrl;
        album.LargeCoverUrl = largeCoverUrl;
      }
      finally
      {
        // In finally, so the slot and the in-progress entry are released even if a property setter
        // throws; ScheduleTasks then fills the freed slot.
        _activeDownloads--;
        _currentAlbums.Remove(album);

        ScheduleTasks();
      }
    }

    private void ProcessCoverValidationError(Album album)
    {
      if (!ReferenceEquals(Thread.CurrentThread, GuiThreadDispatcher.Instance.GuiThread))
      {
        GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessCoverValidationError(album));
        return;
      }

      try
      {
        // The default image makes Cover non-null, so ScheduleTasks does not retry this album.
        album.Cover = _defaultImage;
      }
      finally
      {
        _activeDownloads--;
        _currentAlbums.Remove(album);

        ScheduleTasks();
      }
    }

    private IImage GetCover(Album album, out string coverUrl, out string largeCoverUrl)
    {
      // Only the normal URL is downloaded; the large URL is just handed back so it can be stored
      // on the album.
      coverUrl = GetCoverUrl(album, out largeCoverUrl);

      var source = _imageDownloader.Download(coverUrl);
      return FitBitmapToDesiredSize(source);
    }

    private string GetCoverUrl(Album album, out string largeCoverUrl)
    {
      // The web request is skipped only when both URLs are stored; with just one of them, both are
      // looked up again.
      if (!string.IsNullOrEmpty(album.CoverUrl)
        && !string.IsNullOrEmpty(album.LargeCoverUrl))
      {
        largeCoverUrl = album.LargeCoverUrl;
        return album.CoverUrl;
      }

      var descriptionUrl = BuildXmlDescriptionUrl(album);
      var descriptionXml = DownloadDescriptionData(descriptionUrl);
      return ExtractCoverUrl(descriptionXml, out largeCoverUrl);
    }

    private string BuildXmlDescriptionUrl(Album album)
    {
      // Percent-escaping keeps spaces and ampersands in the names from breaking the query string.
      var lastFmArguments = string.Format(LastFmArgumentsTemplate, Uri.EscapeDataString(album.ArtistName), Uri.EscapeDataString(album.Name));
      return string.Format(LastFmRequestTemplate, lastFmArguments, _lastFmApiKey);
    }

    private string DownloadDescriptionData(string url)
    {    
      // Example: with 3 attempts, failures on tries 1 and 2 are swallowed, and a failure on try 3
      // leaves attemptsCount at 0 and is rethrown to ValidateAlbumCover.
      var attemptsCount = MaxAttemptCount;
      string descriptionJson = null;

      while ((descriptionJson == null) && (attemptsCount > 0))
      {
        attemptsCount--;

        try
        {
          var request = (HttpWebRequest)WebRequest.Create(url);
          request.Method = "GET";
          request.Timeout = DownloadResponseTimeout;
          request.ReadWriteTimeout = DownloadContentTimeout;
          using (var response = (HttpWebResponse)request.GetResponse())
          {
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
              descriptionJson = reader.ReadToEnd();
            }
          }
        }
        catch (Exception)
        {
          if (attemptsCount == 0)
          {
            throw;
          }
        }
      }

      return descriptionJson;
    }

    private string ExtractCoverUrl(string descriptionJson, out string largeCoverUrl)
    {
      // Both URLs come from the same image array, each picked with its own preference order.
      var imageDescriptions = GetImageDescriptions(descriptionJson);

      largeCoverUrl = GetBestFitCoverUrl(imageDescriptions, LargImageSizesOrder);
      return GetBestFitCoverUrl(imageDescriptions, NormalImageSizesOrder);
    }

    private JSONArray GetImageDescriptions(string descriptionJson)
    {
      // Reads album, then image, an array of objects whose size and #text fields
      // GetBestFitCoverUrl uses.
      return new JSONObject(descriptionJson).GetJSONObject("album").GetJSONArray("image");
    }

    /// <summary>
    /// Keeps the entry whose size comes earliest in imageSizeOrder and skips unknown sizes;
    /// starting at Length lets any match win, and null is returned when none matches. Example with
    /// the normal order and the entries small, large, medium: the positions are 4, then 1, then 0,
    /// so the medium URL is returned.
    /// </summary>
    private string GetBestFitCoverUrl(JSONArray imageDescriptions, string[] imageSizeOrder)
    {
      string result = null;
      int resultSizeLocation = imageSizeOrder.Length;

      for (int i = 0; i < imageDescriptions.Length; ++i)
      {
        var description = imageDescriptions.GetJSONObject(i);
        var size = description.GetString("size");
        var sizeLocation = Array.IndexOf(imageSizeOrder, size);

        if (sizeLocation >= 0 && resultSizeLocation > sizeLocation)
        {
          result = description.GetString("#text");
          resultSizeLocation = sizeLocation;
        }
      }

      return result;
    }

    /// <summary>
    /// Shrinks the image to fit inside DesiredSize while keeping its aspect ratio, and never
    /// enlarges it. Example: 400x800 into 300x300 first becomes 300x600 by width, then 300 high and
    /// (300/600)*300 = 150 wide. 600x400 becomes 300x200, which already fits.
    /// </summary>
    private IImage FitBitmapToDesiredSize(IImage source)
    {
      if (!DesiredSize.HasValue || source == null)
      {
        return source;
      }

      ImageSize desiredSize = DesiredSize.Value;
      ImageSize currentSize = source.Size;

      if (source.Width > desiredSize.Width)
      {
        currentSize = source.Size;
        currentSize.Width = desiredSize.Width;
        // The cast to double keeps integer division from truncating the intermediate value; the
        // result is truncated once.
        currentSize.Height = (int)((desiredSize.Width * (double)source.Height) / source.Width);
      }

      if (currentSize.Height > desiredSize.Height)
      {
        var fittedSize = currentSize;
        fittedSize.Height = desiredSize.Height;
        fittedSize.Width = (int)((desiredSize.Height / (double)currentSize.Height) * currentSize.Width);
        currentSize = fittedSize;
      }

      // Called even when no scaling is needed, in which case the thumbnail keeps the source size.
      return ImageTools.Instance.CreateThumbnail(source, currentSize.Width, currentSize.Height);
    }
  }
}
