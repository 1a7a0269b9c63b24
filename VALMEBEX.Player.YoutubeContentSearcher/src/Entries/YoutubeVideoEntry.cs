/*
 * Carries one YouTube search result through selection: its URL, a playback URL with that URL's
 * content type, and the inputs that YoutubeVideoEntryComparer weighs, namely title similarity,
 * duration difference, CanBuyContent, trusted words and search position.
 */
using System;
using VALMEBEX.Player.AudioExtractor;

namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public class YoutubeVideoEntry : IEntry
	{
		public string Url { get; set; }
		public string PlaybackUrl { get; set; }
		public DirectLinkContentType PlaybackUrlContentType { get; set; }
		public TimeSpan Duration { get; set; }
		public LocalEntry LocalEntry { get; set; }

		public ContentSelectorInfo ContentSelectorInfo { get; set; }

		public string Title { get; set; }
		public bool CanBuyContent { get; set; }
		public double TitleSimilarity { get; set; }
		/// <summary>
		/// YoutubeVideoEntryComparer reads this on a 60-unit scale, where 0 is a full duration
		/// match and 60 or more counts as none.
		/// </summary>
		public int DurationDifference { get; set; }
		public bool HasTrustedWords { get; set; }
		public bool NotSuitableByTitle { get; set; }
		public bool NotSuitableByDuration { get; set; }
		public int SearchResultIndex { get; set; }

		public int Length { get; set; }
	}
}
