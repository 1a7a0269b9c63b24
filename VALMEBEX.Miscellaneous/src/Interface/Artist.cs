/*
 * Data holder for an artist's name and identifier; the one-argument constructor only sets the
 * name, and ToString returns it unchanged.
 */
namespace VALMEBEX.Miscellaneous.Interface
{
    public class Artist : Common
    {
        public string ArtistName { get; set; }

        public string Mbid { get; set; }

        public Artist()
        {

        }

        public Artist(string name)
        {
            ArtistName = name;
        }

        public override string ToString()
        {
            return ArtistName;
        }
    }
}
