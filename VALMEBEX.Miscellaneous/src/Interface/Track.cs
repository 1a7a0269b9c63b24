/*
 * Track data holder whose Duration getter normalizes a stored value that may be in seconds or
 * milliseconds.
 */
namespace VALMEBEX.Miscellaneous.Interface
{
    public class Track : Common
    {
        private int _Duration = 0;

        public string TrackName { get; set; }

        public Artist RelatedArtist { get; set; }

        public int Duration
        {
            get
            {
                // Values up to 1000 pass through unchanged; 215000 becomes 215 by integer
                // division, and 1500 becomes 1.
                if (_Duration <= 1000)//because sometimes miliseconds, sometimes seconds
                    return _Duration;
                else
                    return _Duration / 1000;
            }
            set { _Duration = value; }
        }

        public Album RelatedAlbum = new Album();

        public override string ToString()
        {
            return RelatedArtist.ArtistName + " - " + TrackName;
        }
    }
}
