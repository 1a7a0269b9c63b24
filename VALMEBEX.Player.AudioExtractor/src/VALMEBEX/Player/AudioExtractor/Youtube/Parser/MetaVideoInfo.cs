using System;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    public class MetaVideoInfo
    {
        public string Title { get; set; }

        public long Duration { get; set; }

        public long Expires { get; set; }

        public ThumbnailUrls ThumbnailUrls { get; set; }
    }

    public class ThumbnailUrls
    {
        public Uri Default { get; set; }

        public Uri Mq { get; set; }

        public Uri Hq { get; set; }
    }
}
