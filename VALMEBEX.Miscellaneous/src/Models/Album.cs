/*
 * Wraps an Interface.Album as a bindable view model that raises PropertyChanged for name, year,
 * artist, fullness and merged data. The constructor copies name and year from the wrapped object,
 * subscribes to its preview event and creates an empty Tracks list for callers to fill. MergeInfo
 * later folds in data from another search result and fills only the empty fields of the wrapped
 * album. StartCoverDownload goes through the wrapped album, and that album's event comes back here
 * as CoverDownloadingFinished, raised on a thread-pool thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using VALMEBEX.Miscellaneous.Interface;

namespace VALMEBEX.Miscellaneous.Models
{
    public class Album : INotifyPropertyChanged
    {
        /// <summary>
        /// The Year setter ignores years below this, so a default DateTime (year 1) leaves Year at
        /// 0.
        /// </summary>
        private static readonly int MinYear = 1500;
        private string _name;
        private int _year;
        private bool _isFull;

        private readonly Interface.Album _nativeAlbum;
        private Artist _relatedArtist;
        private ObservableCollection<Track> _tracks;


        public Album(Interface.Album nativeAlbum)
        {
            if (nativeAlbum == null)
                throw new ArgumentNullException("nativeAlbum");
            _nativeAlbum = nativeAlbum;
            _nativeAlbum.PreviewDownloadEvent += OnPreviewDownloaded;
            // Name and Year are set through their setters, which raise PropertyChanged, but inside
            // the constructor no handler can be attached yet.
            LoadFromNativeAlbum(_nativeAlbum);

            _tracks = new ObservableCollection<Track>();
        }

        public string Name
        {
            get { return _name; }
            private set
            {
                if (_name == value)
                    return;

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public int Year
        {
            get { return _year; }
            private set
            {
                if (_year == value || value < MinYear)
                    return;

                _year = value;
                NotifyPropertyChanged("Year");
            }
        }

        public Artist Artist
        {
            get { return _relatedArtist; }
            set
            {
                if (ReferenceEquals(_relatedArtist, value))
                    return;

                _relatedArtist = value;
                NotifyPropertyChanged("Artist");
            }
        }

        public bool IsFull
        {
            get { return _isFull; }
            set
            {
                if (_isFull == value)
                    return;

                _isFull = value;
                NotifyPropertyChanged("IsFull");
            }
        }

        public ObservableCollection<Track> Tracks
        {
            get { return _tracks; }
        }

        public Interface.Album NativeAlbum
        {
            get { return _nativeAlbum; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler CoverDownloadingFinished;

        public void StartCoverDownload()
        {
            NativeAlbum.DownloadPreviewAsync();
        }

        public void MergeInfo(Interface.Album album)
        {
            // The incoming album overwrites Name, even with null; it overwrites Year only if the
            // incoming year is at least 1500.
            LoadFromNativeAlbum(album);
            // Identifiers and links keep any existing non-empty value; only null or empty fields
            // take the incoming one.
            if (string.IsNullOrEmpty(_nativeAlbum.Id))
                _nativeAlbum.Id = album.Id;
            if (string.IsNullOrEmpty(_nativeAlbum.Mbid))
                _nativeAlbum.Mbid = album.Mbid;
            if (string.IsNullOrEmpty(_nativeAlbum.Url))
                _nativeAlbum.Url = album.Url;
            if (string.IsNullOrEmpty(_nativeAlbum.PreviewUrl))
                _nativeAlbum.PreviewUrl = album.PreviewUrl;
            NotifyPropertyChanged("NativeAlbum");
        }

        private void LoadFromNativeAlbum(Interface.Album album)
        {
            Name = album.AlbumName;
            Year = album.ReleaseDate.Year;
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void OnPreviewDownloaded()
        {
            if (CoverDownloadingFinished != null)
                CoverDownloadingFinished(this, new EventArgs());
        }
    }
}
