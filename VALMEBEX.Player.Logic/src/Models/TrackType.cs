/*
 * Lists four track kinds: search, favorite, radio and favorite radio.
 */
namespace VALMEBEX.Player.Logic.Models
{
    public enum TrackType
    {
        SearchTrack,
        FavoriteTrack,
        RadioTrack,
        FavoriteRadioTrack,
    }
}
