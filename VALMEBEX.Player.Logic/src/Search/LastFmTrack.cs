using GoCartMonad;
using VALMEBEX.Player.InfoSearch.Models;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;

namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// A track found on Last.fm, whose YouTube video is looked up by its artist and name.
    /// </summary>
    public class LastFmTrack : Track
    {
        private readonly IVideoIdExtractor _videoIdExtractor;

        public LastFmTrack(IVideoIdExtractor videoIdExtractor)
        {
            _videoIdExtractor = videoIdExtractor;
        }

        public Maybe<string> ExtractVideoId()
        {
            return new Maybe<string>(_videoIdExtractor.ExtractVideoId(ArtistName, TrackName));
        }
    }
}
