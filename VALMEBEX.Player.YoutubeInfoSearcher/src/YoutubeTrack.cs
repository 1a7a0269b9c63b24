/*
 * Represents a song found by video search as a read-only track whose values are all fixed in the
 * constructor, and turns it into a library entry. Clone gives another object with the same values,
 * while CloneToLocal builds a LocalTrack from the song details, tagged as coming from the search.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.InfoSearch.Models;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.YoutubeInfoSearcher
{
    public class YoutubeTrack : ITrack, IClonnableToLocalTrack
    {
        public YoutubeTrack(string videoUrl, string title, TimeSpan duration, string coverUrl)
        {
            VideoUrl = videoUrl;
            TrackName = title;
            Duration = duration;
            CoverUrl = coverUrl;
            // The constructor takes no artist or album, so both start as empty strings rather than
            // null; AlbumYear is left null.
            AlbumName = string.Empty;
            ArtistName = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string TrackName { get; private set; }
        public TimeSpan Duration { get; private set; }
        public string ArtistName { get; private set; }
        public string AlbumName { get; private set; }
        public int? AlbumYear { get; private set; }
        public string CoverUrl { get; private set; }
        public string VideoUrl { get; private set; }

        public ITrack Clone()
        {
            // MemberwiseClone makes a new object holding the same property values, so both copies
            // refer to the same strings.
            return (ITrack)MemberwiseClone();
        }

        public ITrack CloneToLocal()
        {
            // VideoUrl is not copied into the local track; the YoutubeSearch source marks where
            // the entry came from instead.
            var localTrack = new LocalTrack
                                 {
                                     TrackName = TrackName,
                                     AlbumName = AlbumName,
                                     AlbumYear = AlbumYear,
                                     ArtistName = ArtistName,
                                     CoverUrl = CoverUrl,
                                     Duration = Duration,
                                     Source = LocalTrackSource.YoutubeSearch
                                 };
            return localTrack;
        }
    }
}
