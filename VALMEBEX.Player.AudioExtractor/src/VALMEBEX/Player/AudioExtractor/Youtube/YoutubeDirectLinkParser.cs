using System.Linq;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;
using static VALMEBEX.Miscellaneous.Tools.WebHelper;

namespace VALMEBEX.Player.AudioExtractor.Youtube
{
    /// <summary>
    /// Turns a video id or watch page address ("/watch?v=ID" too) into the address of its best
    /// stream: the best audio-only one when allowed, else an mp4 with sound.
    /// </summary>
    public class YoutubeDirectLinkParser : IYoutubeExtendedParser
    {
        private const string YoutubeHost = "https://www.youtube.com";

        // mp4 (AAC sound) streams, best first: 1080p, 720p, 360p
        private static readonly int[] VideoAndAudioQualities = { 37, 22, 18 };

        private readonly ITimestampDependedSignatureDecipher _signatureDecipher;
        private readonly WebContext _webContext;

        public YoutubeDirectLinkParser(ITimestampDependedSignatureDecipher signatureDecipher, WebContext webContext = null)
        {
            _signatureDecipher = signatureDecipher;
            _webContext = webContext;
        }

        public bool IsAudioOnlyContentAllowed { get; set; }

        public string GetContentDirectLink(string youtubeVideoId)
        {
            return GetContentDirectLink(youtubeVideoId, out _);
        }

        public string GetContentDirectLink(string youtubeVideoId, out DirectLinkContentType contentType)
        {
            var parser = new UltimateYoutubeParser(_webContext, _signatureDecipher);
            var videoInfo = (SingleVideoInfo)parser.Parse(new PageData { Url = GetPageUrl(youtubeVideoId) });
            var qualities = videoInfo.VideoLinkInfos.OfType<YouTubeQualityInfo>().ToList();

            var audio = IsAudioOnlyContentAllowed ? qualities.Select(q => q.GetBestAudioQuality()).FirstOrDefault(a => a != null) : null;
            if (audio != null)
            {
                contentType = DirectLinkContentType.AudioOnly;
                return audio.m_url;
            }

            var video = VideoAndAudioQualities.Select(id => qualities.FirstOrDefault(q => q.m_qualityID == id)).FirstOrDefault(q => q != null);
            contentType = video == null ? DirectLinkContentType.Unknown : DirectLinkContentType.VideoAndAudio;
            return video?.m_url;
        }

        private static string GetPageUrl(string youtubeVideoId)
        {
            if (youtubeVideoId.StartsWith("/"))
                return YoutubeHost + youtubeVideoId;
            return youtubeVideoId.Contains("/") ? youtubeVideoId : YoutubeHost + "/watch?v=" + youtubeVideoId;
        }
    }
}
