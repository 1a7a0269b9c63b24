namespace VALMEBEX.Player.Logic.Suggestions.Base
{
    /// <summary>
    /// One suggested query: an artist alone, a track (with its artist), an album, or a tag.
    /// </summary>
    public class Suggestion
    {
        public string Artist { get; set; }
        public string Track { get; set; }
        public string Album { get; set; }
        public string Tag { get; set; }

        public bool CheckIsArtist()
        {
            return !string.IsNullOrEmpty(Artist) && string.IsNullOrEmpty(Track) && string.IsNullOrEmpty(Album) && string.IsNullOrEmpty(Tag);
        }

        public bool CheckIsAlbum()
        {
            return !string.IsNullOrEmpty(Album) && string.IsNullOrEmpty(Track);
        }

        public bool CheckIsTrack()
        {
            return !string.IsNullOrEmpty(Track);
        }

        public bool CheckIsTag()
        {
            return !string.IsNullOrEmpty(Tag);
        }
    }
}
