/*
 * Tries a primary entry provider and falls back to an emergency provider when the primary returns
 * null or no entries.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using VALMEBEX.Player.YoutubeContentSearcher.Entries;
    using VALMEBEX.Player.PluginCommons;

    public class YoutubeVideoEntriesProviderSwitcher : IYoutubeVideoEntriesProvider
    {
        private readonly IYoutubeVideoEntriesProvider _primaryVideoEntriesProvider;
        private readonly IYoutubeVideoEntriesProvider _emergencyVideoEntriesProvider;

        public YoutubeVideoEntriesProviderSwitcher(
            IYoutubeVideoEntriesProvider primaryVideoEntriesProvider,
            IYoutubeVideoEntriesProvider emergencyVideoEntriesProvider)
        {
            _primaryVideoEntriesProvider = primaryVideoEntriesProvider;
            _emergencyVideoEntriesProvider = emergencyVideoEntriesProvider;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // An exception from the primary provider propagates, and the emergency provider is not
            // tried.
            var result = _primaryVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            if (result == null || result.Length == 0)
            {
                // The emergency result is returned as it is, even when it is empty.
                result = _emergencyVideoEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            }

            // A null result from the emergency provider becomes an empty array, so callers never
            // receive null.
            return result ?? new YoutubeVideoEntry[0];
        }
    }
}
