/*
 * Wraps a track that can be stored locally and remembers whether it has been downloaded. One
 * constructor builds it from a native local track with a placeholder album. The others copy an
 * existing Track as a favorite, optionally swapping in a local clone of its native track. SaveTo
 * writes the native track's fields and the local source data into a track entry.
 */
using VALMEBEX.Infrastructure;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Models
{
    public class DownloadableTrack : Track
    {
        bool _isDownloaded = false;

        public DownloadableTrack(ITrack nativeTrack, bool isRelevant = false)
            : base(nativeTrack, isRelevant)
        {
            // The native track must implement ILocalTrack, or the casts below throw
            // InvalidCastException. The album gets an empty name and the track's artist, or
            // Various Artist when no artist is given.
            if(string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                Album = new Album("", "Various Artist", null, false, false);
            }
            else
            {
                Album = new Album("", nativeTrack.ArtistName, null, false, false);
            }

            
            TrackSource = ((ILocalTrack)nativeTrack).Source;
            DownloadInfo = ((ILocalTrack)nativeTrack).DownloadInfo;
            TotalBytes = ((ILocalTrack)nativeTrack).TotalBytes;
        }

        /// <summary>
        /// The native track must implement IClonnableToLocalTrack, and the clone it returns
        /// replaces the native track in the copy.
        /// </summary>
        public DownloadableTrack(Track track)
            : this(track, CloneToLocal(track.NativeTrack))
        {
        }

        public DownloadableTrack(Track track, ITrack nativeTrack = null)
            : base(nativeTrack ?? track.NativeTrack, TrackType.FavoriteTrack, track.IsRelevant)
        {
            Album = track.Album;
            TotalBytes = track.TotalBytes;
            AppendContentInfo(track.ContentInfos);
            // The downloaded flag carries over only when the source is itself a DownloadableTrack;
            // any other Track starts as not downloaded.
            IsDownloaded = track is DownloadableTrack && (track as DownloadableTrack).IsDownloaded;
            IsInFavorite = track.IsInFavorite;
        }

        public bool IsDownloaded
        {
            get
            {
                return _isDownloaded;
            }
            set
            {
                if (_isDownloaded == value)
                {
                    return;
                }
                _isDownloaded = value;

                NotifyPropertyChanged("IsDownloaded");
            }
        }

        public void SaveTo(ITrackEntry trackEntry)
        {
            trackEntry.Url = ((ILocalTrack)NativeTrack).Uri;
            trackEntry.TrackName = NativeTrack.TrackName;
            trackEntry.ArtistName = NativeTrack.ArtistName;
            trackEntry.CoverUrl = NativeTrack.CoverUrl;
            trackEntry.TrackSource = TrackSource;
            trackEntry.DownloadInfo = DownloadInfo;
            trackEntry.TotalBytes = TotalBytes;
        }

        private static ITrack CloneToLocal(ITrack nativeTrack)
        {
            return (nativeTrack as IClonnableToLocalTrack).CloneToLocal();
        }        
    }
}
