/*
 * Top-artist continuation; it takes the single continue slot.
 */
namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class TopArtistTracksContinueSearchRequest : ContinueSearchRequest
    {
    }
}
