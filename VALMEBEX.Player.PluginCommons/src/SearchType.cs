/*
 * Kinds of artist search; Trending is the only one defined.
 */
namespace VALMEBEX.Player.PluginCommons
{
    public enum SearchType
    {
        Trending
    }
}
