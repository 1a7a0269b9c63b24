/*
 * Holds the result of parsing a video page: whether its content can be bought.
 */
using System;

namespace VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage
{
    public class YoutubeVideoPageInfo
    {
        public Boolean CanBuyContent{ get; set; }
    }
}
