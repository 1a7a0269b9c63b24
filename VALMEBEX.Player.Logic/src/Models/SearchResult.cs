/*
 * Groups search-hit tracks into albums keyed by album name and artist name, inserting each track
 * at the end or the start of its album. A track that the optional filter blocks is dropped.
 * Otherwise its album is looked up, or created and added if missing, and the track is wrapped and
 * inserted unless the album already holds a track of the same name. Missing album or artist names
 * are replaced by placeholder names, which lookup and creation use identically so that later
 * tracks land in the same album.
 */
using System.Collections.ObjectModel;
using System.Linq;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Models
{
    public class SearchResult
    {
        ITrackFilter _trackFilter;
        string _unknowAlbumName = "Unknown Album";
        string _unknownArtistName = "Various Artists";

        enum TrackPosition
        {
            Start,
            End
        }

        public SearchResult()
            : this(null)
        {
        }

        public SearchResult(ITrackFilter trackFilter)
        {
            Albums = new ObservableCollection<Album>();
            _trackFilter = trackFilter;
        }

        public ObservableCollection<Album> Albums { get; private set; }

        public virtual void AppendTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            InsertTrackToAlbum(nativeTrack, isRelevant, TrackPosition.End);
        }

        public virtual void PrependTrack(ITrack nativeTrack, bool isRelevant = false)
        {
            InsertTrackToAlbum(nativeTrack, isRelevant, TrackPosition.Start);
        }

        public Album FindAlbumForTrack(ITrack nativeTrack)
        {
            Album result = null;

            // Each branch must use the same placeholder names as CreateAlbumForTrack. For example,
            // a track by X with no album name looks for artist X and album Unknown Album, which is
            // exactly what creation gives it.
            if (string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == _unknowAlbumName);
            }
            else if (string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == nativeTrack.ArtistName && x.Name == _unknowAlbumName);
            }
            else if (string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = Albums.FirstOrDefault(x => x.ArtistName == _unknownArtistName && x.Name == nativeTrack.AlbumName);
            }
            else
            {
                result = Albums.FirstOrDefault(x => x.Name == nativeTrack.AlbumName && x.ArtistName == nativeTrack.ArtistName);
            }

            return result;
        }

        Album CreateAlbumForTrack(ITrack nativeTrack, bool reversedOrder = false)
        {
            Album result = null;

            // The fourth and fifth Album arguments are true where the album name and the artist
            // name, respectively, were missing. The year is passed only when both names are
            // present.
            if (string.IsNullOrEmpty(nativeTrack.AlbumName) && string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = new Album(_unknowAlbumName, _unknownArtistName, null, true, true);
            }
            else if (string.IsNullOrEmpty(nativeTrack.AlbumName))
            {
                result = new Album(_unknowAlbumName, nativeTrack.ArtistName, null, true, false);
            }
            else if (string.IsNullOrEmpty(nativeTrack.ArtistName))
            {
                result = new Album(nativeTrack.AlbumName, _unknownArtistName, null, false, true);
            }
            else if (nativeTrack.AlbumYear.HasValue)
            {
                result = new Album(nativeTrack.AlbumName, nativeTrack.ArtistName, nativeTrack.AlbumYear, false, false);                
            }
            else
            {
                result = new Album(nativeTrack.AlbumName, nativeTrack.ArtistName, null, false, false);
            }

            return result;
        }

        void InsertTrackToAlbum(ITrack nativeTrack, bool isRelevant, TrackPosition position)
        {
            if (_trackFilter != null && _trackFilter.IsBlocked(nativeTrack))
            {
                return;
            }

            var album = FindAlbumForTrack(nativeTrack);

            if (album == null)
            {
                album = CreateAlbumForTrack(nativeTrack);
                Albums.Add(album);
            }

            // Duplicates are judged by track name only, within the album, so a second track with
            // the same name is skipped whatever its position.
            if(album.Tracks.All(t => t.Name != nativeTrack.TrackName))
            {
                var track = new Track(nativeTrack, isRelevant) { Album = album };
                
                switch (position)
                {
                    case TrackPosition.Start:
                        // Start puts the track first, so repeated prepends end up in the reverse
                        // order of the calls.
                        album.Tracks.Insert(0, track);
                        break;
                    default:
                        album.Tracks.Add(track);
                        break;
                }
            }
        }

    }
}
