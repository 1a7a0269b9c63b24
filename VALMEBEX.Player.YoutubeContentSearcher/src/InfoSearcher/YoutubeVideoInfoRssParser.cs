/*
 * Requests YouTube's video info for an id and splits the response into query parameters. Any
 * failure, in the request or in parsing, returns null, which YoutubeUrlTrackInfoLastFmProvider
 * treats as the signal to read the watch page instead.
 */
using System.Collections.Generic;
using VALMEBEX.Miscellaneous.Tools;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public class YoutubeVideoInfoRssParser
	{
		private const string UrlTemplate = "https://www.youtube.com/get_video_info?" +
			"video_id={0}&eurl=https://youtube.googleapis.com/v/{0}&html5=1&c=TVHTML5&cver=6.20180913";

		private readonly WebHelper.WebContext _webContext;

		public YoutubeVideoInfoRssParser(WebHelper.WebContext webContext = null)
		{
			_webContext = webContext;
		}

		public Dictionary<string, string> GetRssParameters(string videoId)
		{
			// The id fills both placeholders in the template.
			var url = string.Format(UrlTemplate, videoId);
			try
			{
				var result = WebHelper.GetAllWebContentAsText(url, _webContext);
				return WebQueryParametersParser.GetParameters(result);
			}
			catch
			{
				return null;
			}
		}
	}
}
