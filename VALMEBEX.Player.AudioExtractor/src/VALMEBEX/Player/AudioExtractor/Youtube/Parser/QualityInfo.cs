namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    public class QualityInfo
    {
        public string m_url;
        public string m_pageUrl;
        public int m_qualityID;
        public int m_bitrate;

        public QualityInfo()
        {
        }

        public QualityInfo(string url)
        {
            m_url = url;
        }
    }
}
