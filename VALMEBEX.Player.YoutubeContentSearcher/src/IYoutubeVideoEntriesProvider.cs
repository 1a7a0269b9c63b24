/*
 * Fetches YouTube candidate entries for a track, with separate counts for entries returned and
 * entries processed.
 */
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface IYoutubeVideoEntriesProvider
	{
		YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount);
	}
}
