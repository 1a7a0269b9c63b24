/*
 * Keeps one played track as a set of change-notifying properties and moves it to and from an XML
 * history element. A track is built either from a playing track plus the path of its local file,
 * which supplies the size, or from a "HistoryTrack" element that SaveToXml wrote earlier.
 * SaveToXml holds the instance's mutex while it writes, so saves of the same instance run one at a
 * time, and Lock and Unlock let other callers take that same mutex. Every property setter raises
 * PropertyChanged only when the value really changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Xml;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.History
{
    class HistoryTrack : ITrack, INotifyPropertyChanged
    {
        private string _trackName;
        private TimeSpan _duration;
        private string _artistName;
        private string _albumName;
        private int? _albumYear;
        private string _path;
        private long _size;
        private string _coverUrl;
        /// <summary>
        /// Lock acquires this mutex and Unlock releases it. A Mutex belongs to the thread that
        /// acquired it, so Unlock must run on that same thread. The same thread may call Lock
        /// again, but each Lock then needs its own Unlock.
        /// </summary>
        private readonly Mutex _mutex = new Mutex();

        public HistoryTrack(ITrack track, IContentInfo contentInfo, string path)
        {
            TrackName = track.TrackName;
            Duration = track.Duration;
            ArtistName = track.ArtistName;
            AlbumName = track.AlbumName;
            AlbumYear = track.AlbumYear;
            // FileInfo.Length throws when no file exists at path, so path must name an existing
            // file here. Size is read only once and is not refreshed if the file changes later.
            var fileInfo = new FileInfo(path);
            Size = fileInfo.Length;
            Path = path;
        }

        internal HistoryTrack(XmlElement childElement)
        {
            // Required attributes go through GetXmlAttriute, which throws IOException when one is
            // missing or empty, so a partly written element fails to load. Album and artist may
            // be empty, as SaveToXml writes them for tracks that have none.
            TrackName = GetXmlAttriute(childElement, "TrackName");
            AlbumName = childElement.GetAttribute("AlbumName");
            ArtistName = childElement.GetAttribute("ArtistName");
            // AlbumYear is read directly because SaveToXml writes an empty string for a null year,
            // so "1999" becomes 1999 and "" becomes null.
            var albumYear = childElement.GetAttribute("AlbumYear");
            AlbumYear = albumYear != string.Empty ? Convert.ToInt32(albumYear) : (int?)null;
            var duration = GetXmlAttriute(childElement, "Duration");
            // This parses the text that TimeSpan.ToString wrote, so "00:03:25" comes back as 3
            // minutes 25 seconds.
            Duration = TimeSpan.Parse(duration);
            var size = GetXmlAttriute(childElement, "Size");
            Size = Convert.ToInt64(size);
            Path = GetXmlAttriute(childElement, "Path");
        }

        #region Implementation of ITrack

        public string TrackName
        {
            get { return _trackName; }
            set
            {
                // String == compares content, so assigning an equal string raises no event.
                if (_trackName == value) return;
                _trackName = value;
                NotifyPropertyChanged("TrackName");
            }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value) return;
                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                if (_artistName == value) return;
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string AlbumName
        {
            get { return _albumName; }
            set
            {
                if (_albumName == value) return;
                _albumName = value;
                NotifyPropertyChanged("AlbumName");
            }
        }

        public long Size
        {
            get { return _size; }
            set
            {
                if (_size == value) return;
                _size = value;
                NotifyPropertyChanged("Size");
            }
        }

        public string Path
        {
            get { return _path; }
            set
            {
                if (_path == value) return;
                _path = value;
                NotifyPropertyChanged("Path");
            }
        }

        public int? AlbumYear
        {
            get { return _albumYear; }
            set
            {
                if (_albumYear == value) return;
                _albumYear = value;
                NotifyPropertyChanged("AlbumYear");
            }
        }

        public string CoverUrl
        {
            get { return _coverUrl; }
            set
            {
                if (_coverUrl == value) return;
                _coverUrl = value;
                NotifyPropertyChanged("CoverUrl");
            }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy. The clone shares the same Mutex, so locking either
        /// one blocks the other, and it starts with the same PropertyChanged handlers.
        /// </summary>
        public ITrack Clone()
        {
            return (ITrack)MemberwiseClone();
        }

        #endregion

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        public void Lock()
        {
            _mutex.WaitOne();
        }

        public void Unlock()
        {
            _mutex.ReleaseMutex();
        }

        public void SaveToXml(XmlElement element)
        {
            if (element.OwnerDocument == null)
                throw new InvalidOperationException("element.OwnerDocument is null. Could not create child element!");

            try
            {
                Lock();

                var childElement = element.OwnerDocument.CreateElement("HistoryTrack");
                childElement.SetAttribute("TrackName", TrackName);
                // A null AlbumName is stored as "Unknown Album", which keeps the attribute
                // non-empty for the reading constructor. Reading it back gives that text rather
                // than null.
                var albumName = AlbumName != null ? AlbumName : "Unknown Album";
                childElement.SetAttribute("AlbumName", albumName);
                childElement.SetAttribute("ArtistName", ArtistName);
                // A missing year is written as an empty attribute, which the reading constructor
                // maps back to null.
                var albumYear = AlbumYear.HasValue ? AlbumYear.ToString() : string.Empty;
                childElement.SetAttribute("AlbumYear", albumYear);
                childElement.SetAttribute("Duration", Duration.ToString());
                childElement.SetAttribute("Path", Path);
                childElement.SetAttribute("Size", Size.ToString());
                // Each call appends a new child, so saving the same track twice into one element
                // produces two entries.
                element.AppendChild(childElement);
            }
            finally
            {
                Unlock();
            }
        }

        /// <summary>
        /// GetAttribute returns an empty string for an absent attribute, so an absent attribute and
        /// an empty one are both rejected here.
        /// </summary>
        private string GetXmlAttriute(XmlElement element, string attributeName)
        {
            var value = element.GetAttribute(attributeName);

            if (string.IsNullOrEmpty(value))
                throw new IOException("Attribute \"" + attributeName + "\" wasn't found");

            return value;
        }

        #region Util Methods

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
