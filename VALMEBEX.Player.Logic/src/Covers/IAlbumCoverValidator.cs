/*
 * Declares an album-cover checker bound to a SearchResult, with an on/off switch.
 */
namespace VALMEBEX.Player.Logic.Covers
{
    using VALMEBEX.Player.Logic.Models;

    public interface IAlbumCoverValidator
    {
        SearchResult SearchResult { get; set; }
        bool IsEnabled { get; set; }
    }
}
