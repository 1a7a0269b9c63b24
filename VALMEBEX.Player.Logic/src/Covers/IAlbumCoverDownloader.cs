/*
 * Declares saving an album's cover image to a given file path.
 */
namespace VALMEBEX.Player.Logic.Covers
{
    using VALMEBEX.Player.Logic.Models;

    public interface IAlbumCoverDownloader
    {
        void DownloadAlbumCoverAsync(Album album, string path);
    }
}
