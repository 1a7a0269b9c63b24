/*
 * Turns a player track into the IStandardEntry that selection compares candidates against.
 */
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface IStandardEntryProvider
	{
		IStandardEntry GetEntry(ITrack track);
	}
}
