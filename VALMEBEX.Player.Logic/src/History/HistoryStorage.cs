/*
 * Keeps a list of tracks with their local file paths and mirrors it to an XML file. BindToFile
 * sets the path and reloads Tracks from that file, keeping only entries whose file still exists.
 * After that, adding or removing a track, or any property change on a listed track, rewrites the
 * whole file. Find matches by album, artist and track name and reports a hit as local content with
 * rank 1. Saving needs a bound path, so changing Tracks before BindToFile throws
 * InvalidOperationException from the change handler.
 */
namespace VALMEBEX.Player.Logic.History
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Collections.Specialized;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Xml;

  using VALMEBEX.Player.PluginCommons;

  public class HistoryStorage : IHistoryStorage
  {
    /// <summary>
    /// Placed in ProviderId of each LocalContentInfo returned by Find.
    /// </summary>
    public static object HistoryProviderId = "HistoryStorageProvider";

    private string _historyStoragePath;

    /// <summary>
    /// True while LoadTracksFromFile runs, so the tracks it adds do not trigger a save of the file
    /// being read.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Monitor locks are reentrant, so BindToFile can call UnbindFromFile and LoadTracksFromFile
    /// under the same lock without blocking.
    /// </summary>
    private object _thisLock = new object();

    private ObservableCollection<ITrack> _tracksFromFile = new ObservableCollection<ITrack>();

    public HistoryStorage()
    {
      Tracks = new ObservableCollection<ITrack>();
      Tracks.CollectionChanged += OnTracksChanged;
    }

    public LocalContentInfo Find(ITrack track)
    {
      // An equal track that is not a HistoryTrack yields null here, as if nothing was found.
      var trackInfo = Tracks.FirstOrDefault(x => IsEqual(x, track)) as HistoryTrack;

      return trackInfo == null
               ? null
               : new LocalContentInfo
                   {
                     Duration = trackInfo.Duration,
                     Path = trackInfo.Path,
                     Size = trackInfo.Size,
                     Track = trackInfo,
                     ProviderId = HistoryProviderId,
                     Rank = 1
                   };
    }

    public ObservableCollection<ITrack> Tracks { get; private set; }

    public void Add(ITrack track, IContentInfo contentInfo, string path)
    {
      // Tracks with the same album, artist and track name are refused.
      if (Find(track) != null)
      {
        throw new InvalidOperationException("track exists!");
      }

      // Wrapped as a HistoryTrack, which the save loop and the change handler cast to.
      var newTrack = new HistoryTrack(track, contentInfo, path);
      Tracks.Add(newTrack);
    }

    public void Remove(ITrack track)
    {
      var foundTrack = Tracks.FirstOrDefault(x => IsEqual(x, track));

      if (foundTrack == null)
      {
        throw new InvalidOperationException("Couldn't remove: track doesn't exist!");
      }

      Tracks.Remove(foundTrack);
    }

    /// <summary>
    /// String == is ordinal, so tracks that differ only in case count as different.
    /// </summary>
    private bool IsEqual(ITrack left, ITrack right)
    {
      return left.AlbumName == right.AlbumName && left.ArtistName == right.ArtistName
             && left.TrackName == right.TrackName;
    }

    public bool IsBinded()
    {
      return !string.IsNullOrEmpty(_historyStoragePath);
    }

    /// <summary>
    /// An empty path returns false and keeps the current binding; otherwise the path is replaced,
    /// and the result says whether the file parsed.
    /// </summary>
    public bool BindToFile(string filePath)
    {
      lock (_thisLock)
      {
        if (string.IsNullOrEmpty(filePath))
        {
          return false;
        }

        UnbindFromFile();
        _historyStoragePath = filePath;
        return LoadTracksFromFile();
      }
    }

    public void UnbindFromFile()
    {
      lock (_thisLock)
      {
        _historyStoragePath = null;
      }
    }

    private void SaveTracksToFile()
    {
      lock (_thisLock)
      {
        if (!IsBinded())
        {
          throw new InvalidOperationException("Must be binded to file");
        }

        CheckPathAndCreateDirectory();

        // FileMode.Create truncates, so the file holds only what this call writes.
        using (var fileStream = new FileStream(_historyStoragePath, FileMode.Create, FileAccess.ReadWrite))
        {
          var xmlDoc = new XmlDocument();
          var rootElement = xmlDoc.CreateElement("HistoryStorage");
          xmlDoc.AppendChild(rootElement);

          foreach (HistoryTrack track in Tracks)
          {
            if (track == null)
            {
              throw new ArgumentException();
            }

            // Tracks whose file no longer exists are left out of the file but stay in Tracks.
            if (File.Exists(track.Path))
            {
              track.SaveToXml(rootElement);
            }
          }

          xmlDoc.Save(fileStream);
          fileStream.Dispose();
        }
      }
    }

    private bool LoadTracksFromFile()
    {
      lock (_thisLock)
      {
        _isLoading = true;

        try
        {
          if (!IsBinded())
          {
            throw new InvalidOperationException("Must be binded to file");
          }

          // Cleared before parsing, so a failed load leaves only the tracks read before the
          // failure.
          Tracks.Clear();

          bool isSucceeded = true;

          CheckPathAndCreateDirectory();

          // OpenOrCreate makes an empty file on the first bind; an empty stream has no root
          // element, so that load fails and returns false.
          using (var fileStream = new FileStream(_historyStoragePath, FileMode.OpenOrCreate, FileAccess.Read))
          {
            try
            {
              var xmlDoc = new XmlDocument();
              // A null resolver stops external DTDs and entities from being fetched while parsing.
              xmlDoc.XmlResolver = null;
              xmlDoc.Load(fileStream);

              if (xmlDoc.DocumentElement == null)
              {
                throw new NullReferenceException("DocumentElement");
              }

              foreach (var trackNode in xmlDoc.DocumentElement.ChildNodes)
              {
                // Each child of the root is read as one track element; a non-element child such as
                // a comment fails the cast and marks the whole load as failed.
                var historyTrack = new HistoryTrack((XmlElement)trackNode);
                if (File.Exists(historyTrack.Path))
                {
                  Tracks.Add(historyTrack);
                  _tracksFromFile.Add(historyTrack);
                }
              }
            }
            catch (Exception)
            {
              isSucceeded = false;
            }

            fileStream.Dispose();
          }

          return isSucceeded;
        }
        finally
        {
          _isLoading = false;
        }
      }
    }

    /// <summary>
    /// Throws for a path without a file name, with invalid characters, or with an empty directory
    /// part (a bare file name), and creates a missing directory.
    /// </summary>
    private void CheckPathAndCreateDirectory()
    {
      var directoryPath = Path.GetDirectoryName(_historyStoragePath);
      var fileName = Path.GetFileName(_historyStoragePath);
      var wrongPath = Path.GetInvalidPathChars();
      var wrongFileName = Path.GetInvalidFileNameChars();

      if (string.IsNullOrEmpty(fileName) || directoryPath == string.Empty
          || (directoryPath != null && directoryPath.IndexOfAny(wrongPath) >= 0) || fileName.IndexOfAny(wrongFileName) >= 0)
      {
        throw new InvalidOperationException("Path is invalid");
      }

      if (directoryPath != null && !Directory.Exists(directoryPath))
      {
        Directory.CreateDirectory(directoryPath);
      }
    }

    private void OnTracksChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
      if (args.Action == NotifyCollectionChangedAction.Add)
      {
        // Every added item is cast to HistoryTrack, which Add guarantees for items it creates.
        foreach (HistoryTrack track in args.NewItems)
        {
          track.PropertyChanged += OnTrackPropertyChanged;
        }
      }
      else if (args.Action == NotifyCollectionChangedAction.Remove)
      {
        foreach (HistoryTrack track in args.OldItems)
        {
          track.PropertyChanged -= OnTrackPropertyChanged;
        }
      }

      var collection = sender as ObservableCollection<ITrack>;
      if (collection == null)
      {
        return;
      }

      // Writes made during loading, or changes to the load list, never trigger a save.
      if (ReferenceEquals(collection, _tracksFromFile) || _isLoading)
      {
        return;
      }

      SaveTracksToFile();
    }

    private void OnTrackPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
      if (!(sender is HistoryTrack))
      {
        return;
      }

      // Any property change on a listed track rewrites the whole file.
      SaveTracksToFile();
    }
  }
}
