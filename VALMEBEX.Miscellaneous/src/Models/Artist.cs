/*
 * Wraps an Interface.Artist as a bindable view model that holds the artist's albums and the tracks
 * that have no album. Name is copied once from the wrapped artist; later edits raise
 * PropertyChanged but are not written back. StartCoverDownload triggers the wrapped artist's
 * preview event, which is relayed as CoverDownloadingFinished on a thread-pool thread. MergeInfo
 * fills empty identifiers and links from another search result.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using VALMEBEX.Miscellaneous.Interface;

namespace VALMEBEX.Miscellaneous.Models
{
    public class Artist : INotifyPropertyChanged
    {
        private string _name;
        private readonly Interface.Artist _nativeArtist;
        /// <summary>
        /// Both lists start empty and are exposed without setters, so callers add items to these
        /// same instances and observers see the collection events.
        /// </summary>
        private ObservableCollection<Album> _albums;
        private ObservableCollection<Track> _unrelatedTracks;

        public Artist(Interface.Artist nativeArtist)
        {
            if (nativeArtist == null)
                throw new ArgumentNullException("nativeArtist");
            _name = nativeArtist.ArtistName;
            _nativeArtist = nativeArtist;
            _nativeArtist.PreviewDownloadEvent += OnPreviewDownloaded;
            _albums = new ObservableCollection<Album>();
            _unrelatedTracks = new ObservableCollection<Track>();
        }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                    return;

                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public ObservableCollection<Album> Albums
        {
            get { return _albums; }
        }

        public ObservableCollection<Track> UnrelatedTracks
        {
            get { return _unrelatedTracks; }
        }

        public Interface.Artist NativeArtist
        {
            get { return _nativeArtist; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public event EventHandler CoverDownloadingFinished;

        public void StartCoverDownload()
        {
            NativeArtist.DownloadPreviewAsync();
        }

        /// <summary>
        /// Unlike the album version, this leaves the name as is. Only null or empty Id, Mbid, Url
        /// and PreviewUrl take the incoming values, and one NativeArtist change is announced even
        /// if nothing was copied.
        /// </summary>
        public void MergeInfo(Interface.Artist artist)
        {
            if (string.IsNullOrEmpty(_nativeArtist.Id))
                _nativeArtist.Id = artist.Id;
            if (string.IsNullOrEmpty(_nativeArtist.Mbid))
                _nativeArtist.Mbid = artist.Mbid;
            if (string.IsNullOrEmpty(_nativeArtist.Url))
                _nativeArtist.Url = artist.Url;
            if (string.IsNullOrEmpty(_nativeArtist.PreviewUrl))
                _nativeArtist.PreviewUrl = artist.PreviewUrl;
            NotifyPropertyChanged("NativeArtist");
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
