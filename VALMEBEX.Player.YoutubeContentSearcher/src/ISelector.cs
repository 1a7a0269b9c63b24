/*
 * Picks one YouTube entry from candidates by comparing them against a standard entry, and exposes
 * how many entries were analyzed, with property change notifications.
 */
using System.ComponentModel;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface ISelector : INotifyPropertyChanged
	{
		YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries);
		int EntriesAnalyzed { get; }
	}
}
