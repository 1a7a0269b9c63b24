/*
 * Data holder for an album: name, owning artist, identifier and release date; ToString prints the
 * artist name, a space, then the album name.
 */
using System;

namespace VALMEBEX.Miscellaneous.Interface
{
    public class Album : Common
    {
        public string AlbumName { get; set; }

        public Artist RelatedArtist { get; set; }

        public string Mbid { get; set; }

        public DateTime ReleaseDate { get; set; }

        public override string ToString()
        {
            return RelatedArtist.ArtistName + " " + AlbumName;
        }
    }
}
