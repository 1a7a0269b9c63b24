/*
 * Records which YoutubeClientType a player was fetched with; it is set once in the constructor.
 */
namespace SupportedSite.YoutubeParsers
{
    public struct YoutubePlayerFetchingParams
    {
        public YoutubePlayerFetchingParams(YoutubeClientType youtubeClient)
        {
            YoutubeClient = youtubeClient;
        }

        public YoutubeClientType YoutubeClient { get; }
    }
}
