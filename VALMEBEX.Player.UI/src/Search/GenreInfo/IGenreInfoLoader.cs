/*
 * Declares a single void call that receives a logic-layer Genre model to load details for.
 */
using VALMEBEX.Player.Logic.Models;

namespace VALMEBEX.Player.UI.Search.GenreInfo
{
    public interface IGenreInfoLoader
    {
        void LoadInfoFor(Genre genre);
    }
}
