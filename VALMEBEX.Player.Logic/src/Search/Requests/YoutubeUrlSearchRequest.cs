/*
 * A general-type request that passes VideoId to the searcher.
 */
namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class YoutubeUrlSearchRequest : GeneralSearchRequest
    {
        public string VideoId { get; set; }
    }
}
