using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEBEX.Player.AudioExtractor.Youtube
{
    /// <summary>
    /// Reads the player JSON of a watch or embed page: the legacy ytplayer.config or the player
    /// response. Of several, the first that is not age-restricted wins.
    /// </summary>
    public class YoutubePlayerContentGetter : IYoutubePlayerContentGetter
    {
        private static readonly Regex PlayerContentStart =
            new Regex(@"(?:ytplayer\.config|ytInitialPlayerResponse)\s*=\s*(?=\{)");

        private readonly IRestrictedVideoChecker _restrictedVideoChecker;

        public YoutubePlayerContentGetter(IRestrictedVideoChecker restrictedVideoChecker)
        {
            _restrictedVideoChecker = restrictedVideoChecker;
        }

        public JObject GetContent(string pageData, string videoId)
        {
            JObject content = null;
            foreach (Match match in PlayerContentStart.Matches(pageData))
            {
                using (var reader = new JsonTextReader(new StringReader(pageData.Substring(match.Index + match.Length))))
                {
                    content = JObject.Load(reader);
                }
                if (!_restrictedVideoChecker.IsAgeRestricted(content.ToString()))
                    break;
            }
            return content;
        }
    }
}
