using System.Collections.Generic;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    public class SingleVideoInfo : AbstractInfo
    {
        private readonly List<QualityInfo> _videoLinkInfos = new List<QualityInfo>();

        public string m_title;
        public string m_thumbnail;
        public string m_url;
        public string m_videoID;
        public long m_duration;

        public bool IsCopyrightVideo { get; set; }

        public List<string> Keywords { get; set; }

        public List<QualityInfo> VideoLinkInfos
        {
            get { return _videoLinkInfos; }
        }

        public void AddVideoLinkInfo(QualityInfo info)
        {
            _videoLinkInfos.Add(info);
        }
    }
}
