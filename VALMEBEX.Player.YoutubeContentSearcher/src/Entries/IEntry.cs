/*
 * Common shape of an entry: its URL, duration, the local file obtained for it, and a selection
 * label.
 */
using System;

namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public interface IEntry
	{
		string Url { get; set; }
		TimeSpan Duration { get; set; }
		LocalEntry LocalEntry { get; set; }
		ContentSelectorInfo ContentSelectorInfo { get; set; }
	}
}
