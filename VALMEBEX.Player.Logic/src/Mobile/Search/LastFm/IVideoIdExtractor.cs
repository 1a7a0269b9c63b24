/*
 * Declares getting a video id either from a Last.fm JSON track object or from an artist name and a
 * track name.
 */
namespace VALMEBEX.Player.Logic.Mobile.Search.LastFm
{
    using SharpJSON;

    public interface IVideoIdExtractor
    {
        string ExtractVideoId(JSONObject lastFmJsonTrack);
        string ExtractVideoId(string artistName, string trackName);
    }
}
