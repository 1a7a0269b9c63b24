/*
 * Writes a downloaded track's artist, title, album and year into its file's tags.
 */
using VALMEBEX.Player.Logic.Models;

namespace VALMEBEX.Player.UI.Tools
{
    public static class Id3TagWriter
    {
        public static void Write(string filePath, Track track)
        {
            using (var file = TagLib.File.Create(filePath))
            {
                // Replaces any performers the file already lists with this one artist name.
                file.Tag.Performers = new[] { track.NativeTrack.ArtistName };
                file.Tag.Title = track.Name;
                // A track with no album keeps whatever album and year tags the file already held.
                if (track.Album != null)
                {
                    file.Tag.Album = track.Album.Name;
                    file.Tag.Year = (uint)(track.Album.Year ?? 0);
                }
                // The changes reach disk only through Save, so it must run before the using block
                // disposes the file.
                file.Save();
            }
        }
    }
}
