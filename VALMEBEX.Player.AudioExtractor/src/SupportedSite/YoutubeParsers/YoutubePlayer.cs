/*
 * Immutable value that bundles a player response's raw content with its playability status and,
 * optionally, the fetching parameters used to get it; YoutubeVideo reads its status through
 * Player.
 */
namespace SupportedSite.YoutubeParsers
{
    public struct YoutubePlayer
    {
        readonly string content;
        readonly PlayabilityStatus playabilityStatus;
        readonly YoutubePlayerFetchingParams fetchingParams;

        public string Content => content;
        public PlayabilityStatus PlayabilityStatus => playabilityStatus;

        public YoutubePlayerFetchingParams FetchingParams => fetchingParams;

        public YoutubePlayer(string content, PlayabilityStatus playabilityStatus)
        {
            this.content = content;
            this.playabilityStatus = playabilityStatus;
            // Struct constructors must assign every field; default gives a
            // YoutubePlayerFetchingParams whose YoutubeClient is the default value of
            // YoutubeClientType.
            this.fetchingParams = default;
        }

        public YoutubePlayer(string content, PlayabilityStatus playabilityStatus, YoutubePlayerFetchingParams fetchingParams)
            : this(content, playabilityStatus)
        {
            this.fetchingParams = fetchingParams;
        }
    }
}
