/*
 * Downloads a video page and sets CanBuyContent when the page text contains one exact description
 * tag.
 */
using VALMEBEX.Miscellaneous.Tools;

using System;
using System.Linq;

namespace VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage
{
    public class YoutubeVideoPageParser : IYoutubeVideoPageParser
    {
        const string TagWithClickToBuy = "<div id=\"watch-description-content\" class=\"click-to-buy\">";

        public YoutubeVideoPageInfo Parse(string videoPageUrl)
        {
            var info = new YoutubeVideoPageInfo();
            var pageContent = WebHelper.GetAllWebContentAsText(videoPageUrl, null);
            // The check is an ordinal, case-sensitive substring test, so a different attribute
            // order or spacing in the tag gives false.
            info.CanBuyContent = pageContent.Contains(TagWithClickToBuy);
            return info;
        }
    }
}
