/*
 * Wraps a native ITrack as a bindable model, mirroring its name and duration and following later
 * changes through its PropertyChanged event. It also carries the track's type, album, favorite
 * flag, local source data and a list of content infos kept sorted by rank. Clones for favorites or
 * radio share the same native track and album and copy the content infos. Two tracks are equal
 * when their native tracks have the same artist and track name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Models
{
    public class Track : ModelBase
    {
        string _name;
        TimeSpan _duration;
        Album _album;
        bool _isRelevant;

        ITrack _track;
        List<IContentInfo> _contentInfoList;
        bool _isInFavorite = false;
        TrackType _trackType;
        LocalTrackSource _trackSource;
        string _downloadInfo = string.Empty;
        long _totalBytes;

        public Track(ITrack track, bool isRelevant = false) 
        {
            _track = track;
            Name = track.TrackName;
            Duration = track.Duration;
            IsRelevant = isRelevant;
            _trackType = TrackType.SearchTrack;
            // The wrapper subscribes to the native track, so every Track or clone built on one
            // native track receives its changes.
            _track.PropertyChanged += OnNativeTrackPropertyChanged;

            // The list starts empty, so ContentInfos is not null after construction.
            _contentInfoList = new List<IContentInfo>();
        }

        public Track(ITrack track, TrackType trackType, bool isRelevant = false)
            :this(track, isRelevant)
        {
            // Replaces the SearchTrack type set by the chained constructor with the given type.
            _trackType = trackType;
            // Source data is copied only when the native track is the concrete LocalTrack type.
            if (track is InfoSearch.Models.LocalTrack)
            {
                TrackSource = (track as InfoSearch.Models.LocalTrack).Source;
                DownloadInfo = (track as InfoSearch.Models.LocalTrack).DownloadInfo;
                TotalBytes = (track as InfoSearch.Models.LocalTrack).TotalBytes;
            }
        }

        public TrackType TrackType
        {
            get
            {
                return _trackType;
            }
            set
            {
                if (_trackType == value)
                {
                    return;
                }

                _trackType = value;
                NotifyPropertyChanged("TrackType");
            }
        }

        public bool FromFavorites
        {
            get
            {
                return _trackType == TrackType.FavoriteTrack;
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                NotifyPropertyChanged("Name");
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration == value)
                {
                    return;
                }
                _duration = value;
                NotifyPropertyChanged("Duration");
            }
        }

        public Album Album
        {
            get
            {
                return _album;
            }
            set
            {
                if (_album == value)
                {
                    return;
                }

                _album = value;

                NotifyPropertyChanged("Album");
            }
        }

        public bool IsRelevant
        {
            get
            {
                return _isRelevant;
            }

            private set
            {
                if (_isRelevant == value)
                {
                    return;
                }
                _isRelevant = value;
                NotifyPropertyChanged("IsRelevant");
            }
        }

        public IEnumerable<IContentInfo> ContentInfos
        {
            get
            {
                return _contentInfoList;
            }
        }

        public ITrack NativeTrack
        {
            get
            {
                return _track;
            }
        }

        public bool IsInFavorite
        {
            get
            {
                return _isInFavorite;
            }
            set
            {
                if (_isInFavorite == value)
                {
                    return;
                }
                _isInFavorite = value;
                NotifyPropertyChanged("IsInFavorite");
            }
        }

        public LocalTrackSource TrackSource
        {
            get
            {
                return _trackSource;
            }
            set
            {
                // Unlike the other setters, these three raise PropertyChanged on every set, even
                // when the value is unchanged.
                _trackSource = value;
                NotifyPropertyChanged("TrackSource");
            }
        }

        public string DownloadInfo
        {
            get
            {
                return _downloadInfo;
            }
            set
            {
                _downloadInfo = value;
                NotifyPropertyChanged("DownloadInfo");
            }
        }

        public long TotalBytes
        {
            get
            {
                return _totalBytes;
            }
            set
            {
                _totalBytes = value;
                NotifyPropertyChanged("TotalBytes");
            }
        }

        public Track CloneToFavorites()
        {
            // The clone shares this track's native track and Album object, so album changes show
            // in both; the content infos are copied into the clone's own list.
            var clone = new Track(_track, TrackType.FavoriteTrack, IsRelevant) { Album = this.Album };
            clone.AppendContentInfo(ContentInfos);
            return clone;
        }

        public Track CloneToRadio()
        {
            var clone = new Track(_track, TrackType.RadioTrack, IsRelevant) { Album = this.Album };
            clone.AppendContentInfo(ContentInfos);
            return clone;
        }

        public void AppendContentInfo(IEnumerable<IContentInfo> contentInfos)
        {
            if(_contentInfoList != null)
            {
                // New items are added and the whole list is re-sorted by Rank, highest first, into
                // a new list. For example, ranks 5 and 2 plus a new 3 give 5, 3, 2. The sort is
                // stable, so equal ranks keep their insertion order.
                _contentInfoList.AddRange(contentInfos);

                _contentInfoList = new List<IContentInfo>(
                        _contentInfoList.OrderByDescending(item => item.Rank));
            }
            else
            {
                _contentInfoList = new List<IContentInfo>(
                    contentInfos.OrderByDescending(item => item.Rank)); 
            }

            NotifyPropertyChanged("ContentInfos");
        }

        public override string ToString()
        {
            // Formats as artist - name, taking the artist from the album when one is set and from
            // the native track otherwise.
            return string.Format("{0} - {1}", Album != null ? Album.ArtistName : _track.ArtistName, Name);
        }

        public override bool Equals(object obj)
        {
            var track = obj as Track;

            if (track == null)
            {
                return false;
            }

            if (ReferenceEquals(this, track))
            {
                return true;
            }
            
            // Equality ignores album, duration and type, and compares only the native tracks'
            // artist and track name.
            return IsSameName(track);
        }

        public int GetMyOwnHashCode()
        {
            // XOR-combines the hashes of the download info, source and byte count, falling back to
            // the source alone when the download info is null.
            return DownloadInfo == null 
                ? TrackSource.GetHashCode()
                : DownloadInfo.GetHashCode()
                    ^ TrackSource.GetHashCode()
                    ^ TotalBytes.GetHashCode();
        }
        
        private bool IsSameName(Track track)
        {
            return track.NativeTrack.ArtistName == NativeTrack.ArtistName
                   && track.NativeTrack.TrackName == NativeTrack.TrackName;
        }

        void OnNativeTrackPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these three native properties are mirrored; changes to any other property are
            // ignored.
            switch (e.PropertyName)
            {
                case "TrackName":
                    Name = _track.TrackName;
                    break;
                case "Duration":
                    Duration = _track.Duration;
                    break;
                case "AlbumYear":
                    // The year is written to the shared Album object, so every track referring to
                    // that album sees it. With no album, the change is dropped.
                    if (Album != null)
                    {
                        Album.Year = _track.AlbumYear;
                    }
                    break;
            }
        }
    }
}
