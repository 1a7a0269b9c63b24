/*
 * A general-type request that runs as a trending search.
 */
namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class TopArtistTracksSearchRequest : GeneralSearchRequest
    {
    }
}
