/*
 * Parses a video page, given its URL, into a YoutubeVideoPageInfo.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage
{
	public interface IYoutubeVideoPageParser
	{
		YoutubeVideoPageInfo Parse(string videoPageUrl);
	}
}
