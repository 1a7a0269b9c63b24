using VALMEBEX.Player.AudioExtractor.Youtube.Parser;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Special
{
    public class YoutubeIssue
    {
        public string Url { get; set; }

        public YoutubeIssueTypes Type { get; set; }
    }
}
