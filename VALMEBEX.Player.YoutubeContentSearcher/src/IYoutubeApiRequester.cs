/*
 * Sends a search request string and returns the response as a string.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface IYoutubeApiRequester
	{
		string GetSearchResult(string request);
	}
}
