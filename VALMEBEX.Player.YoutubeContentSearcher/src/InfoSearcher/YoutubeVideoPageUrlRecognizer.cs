/*
 * Pulls the video id out of text that contains a YouTube video link, returning null for empty
 * input or no match.
 */
using System.Text.RegularExpressions;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public static class YoutubeVideoPageUrlRecognizer
	{
		/// <summary>
		/// Accepts short-domain links and the watch, watch_popup, v, e and embed forms with an
		/// optional scheme and subdomain. The pattern is unanchored, so links inside other text are
		/// found, and the id stops at the first character outside letters, digits, underscore and
		/// hyphen.
		/// </summary>
		public static readonly Regex SingleVideo = new Regex(
			@"(?:https?://)?(?:youtu\.be/|(?:\w+\.)?" +
			@"(?:youtube\.com/(?:watch|watch_popup)?\?(?:.+&)?v=|youtube\.com/(?:v|e|embed)/))" +
			@"([A-Za-z0-9_-]+)");


		public static string Recognize(string searchQuery)
		{
			if (string.IsNullOrEmpty(searchQuery))
			{
				return null;
			}

			var matchResult = SingleVideo.Match(searchQuery);
			if (matchResult.Success)
			{
				return matchResult.Groups[1].Value;
			}

			return null;
		}
	}
}
