/*
 * Turns a track that already carries a YouTube video id into one playable entry, with no search.
 * The entry's relative URL is built from the id, and its title and duration are copied from the
 * track. The injected parser then resolves a direct playback URL and its content type into the
 * entry. The two count arguments are not used.
 */
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.Infrastructure.Abstract;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeDirectVideoIdEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private readonly IInfrastructure _infrastructure;
        private readonly IYoutubeParser _youtubeParser;

        public YoutubeDirectVideoIdEntriesProvider(IInfrastructure infrastructure, IYoutubeParser youtubeParser)
        {
            _infrastructure = infrastructure;
            _youtubeParser = youtubeParser;
        }

        /// <summary>
        /// We are setting IYoutubeUrlTrack to construct a Youtube playback link.
        /// Track name, etc.. properties need to be known.
        /// </summary>
        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // Precondition: the track must implement IYoutubeUrlTrack, or this cast throws
            // InvalidCastException.
            IYoutubeUrlTrack youtubeTrack = (IYoutubeUrlTrack)track;

            // For VideoId "abc" the Url becomes "/watch?v=abc". The index is 0 because this is the
            // only entry returned.
            YoutubeVideoEntry youtubeVideoEntry = new YoutubeVideoEntry()
            {
                Url = "/watch?v=" + youtubeTrack.VideoId,
                Title = track.TrackName,
                Duration = track.Duration,
                SearchResultIndex = 0
            };

            SetPlaybackUrl(youtubeVideoEntry);

            return new YoutubeVideoEntry[] { youtubeVideoEntry };
        }

        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            DirectLinkContentType playbackUrlContentType;
            // The relative watch URL is handed to the parser, which fills in the content type
            // through the out argument.
            string playbackUrl = _youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url, out playbackUrlContentType);

            youtubeVideoEntry.PlaybackUrl = playbackUrl;
            youtubeVideoEntry.PlaybackUrlContentType = playbackUrlContentType;
        }
    }
}
