/*
 * Plain property bag that implements IStandardEntry with a URL, duration, local file and selection
 * label, and has no behavior of its own.
 */
using System;

namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public class ItunesStandardEntry : IStandardEntry
	{
		public string Url { get; set; }
		public TimeSpan Duration { get; set; }
		public LocalEntry LocalEntry { get; set; }
		public ContentSelectorInfo ContentSelectorInfo { get; set; }
	}
}
