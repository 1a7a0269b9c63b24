/*
 * Lists the services a search screen uses. Both the online search context and the history context
 * implement it, and the history one throws from Suggestor.
 */
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.UI.Search.GenreInfo;
using VALMEBEX.Player.UI.Tools;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface ISearchContext
    {
        IInfoSearchController InfoSearchController { get; }
        
        IAlbumCoverValidator CoverValidator { get; }
        
        IGenreInfoLoader GenreInfoLoader { get; }
        
        ISuggestor Suggestor { get; }
        
        ServiceAvailabilityChecker LastFmAvailabilityChecker { get; }

        IVideoIdExtractor VideoIdExtractor { get; }
    }
}
