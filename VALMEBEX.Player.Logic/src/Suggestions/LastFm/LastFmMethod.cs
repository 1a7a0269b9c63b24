/*
 * Lists the two Last.fm lookup kinds; the member names are lowercase, so their ToString text is
 * lowercase too.
 */
namespace VALMEBEX.Player.Logic.Suggestions.LastFm
{
    public enum LastFmMethod
    {
        artist,
        track,
    }
}
