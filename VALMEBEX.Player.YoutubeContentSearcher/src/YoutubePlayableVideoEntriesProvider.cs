/*
 * Decorates another entry provider by resolving a direct playback link for the first returned
 * entry only. The entries keep the wrapped provider's order, and this class sets no PlaybackUrl on
 * any entry after the first.
 */
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.AudioExtractor;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using ITrack = PluginCommons.ITrack;

    public class YoutubePlayableVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private IYoutubeVideoEntriesProvider _youtubeVideoEntriesProvider;
        private IYoutubeParser _youtubeParser;

        public YoutubePlayableVideoEntriesProvider(
            IYoutubeVideoEntriesProvider youtubeSortedVideoEntriesProvider,
            IYoutubeParser youtubeParser)
        {
            _youtubeVideoEntriesProvider = youtubeSortedVideoEntriesProvider;
            _youtubeParser = youtubeParser;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            var entries = _youtubeVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);

            // An empty result is returned unchanged, and the parser is not called.
            if (entries.Length > 0)
            {
                SetPlaybackUrl(entries[0]);
            }

            return entries;
        }

        private void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            DirectLinkContentType contentType;
            // The parser receives the entry's site-relative Url and reports the content type
            // through the out parameter; both values are then stored on the entry.
            var contentDirectLink = _youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url, out contentType);

            youtubeVideoEntry.PlaybackUrl = contentDirectLink;
            youtubeVideoEntry.PlaybackUrlContentType = contentType;
        }
    }
}
