/*
 * Writes an album cover image to a file in the background, and downloads a larger image only when
 * the cover already held is too small. DownloadAlbumCoverAsync chooses the source, queues one task
 * on the default scheduler and returns at once. That task either saves the existing cover or
 * downloads from LargeCoverUrl, falling back to the existing cover if the download throws. Save
 * errors are swallowed, so callers get no result or error signal.
 */
namespace VALMEBEX.Player.Logic.Covers
{
    using System;
    using System.Threading.Tasks;

    using VALMEBEX.Player.Logic.Images;
    using VALMEBEX.Player.Logic.Models;

    public class AlbumLargeCoverDownloader : IAlbumCoverDownloader
    {
        private ImageDownloader _imageDownloader;
        private ImageSize _desiredSize;

        public AlbumLargeCoverDownloader(ImageSize desiredSize) 
        {
            _desiredSize = desiredSize;
            _imageDownloader = new ImageDownloader();
        }

        public void DownloadAlbumCoverAsync(Album album, string path)
        {
            if (album.Cover != null)
            {
                var coverSize = album.Cover.Size;
                // The existing cover is used when both sides reach the desired size or when there
                // is no large URL to try. For example, with a desired size of 500x500, a 600x400
                // cover fails on height, so the large image is downloaded if a URL is set.
                if (coverSize.Width >= _desiredSize.Width && coverSize.Height >= _desiredSize.Height || string.IsNullOrEmpty(album.LargeCoverUrl))
                {
                    new TaskFactory(TaskScheduler.Default).StartNew(() => SaveAlbumCover(album.Cover, path));
                    return;
                }
            }

            // Reached when there is no cover or it is too small; if there is also no large URL,
            // nothing is written.
            if (!string.IsNullOrEmpty(album.LargeCoverUrl))
            {
                new TaskFactory(TaskScheduler.Default).StartNew(() => DownloadAlbumCover(album.LargeCoverUrl, path, album.Cover));
            }
        }

        private void DownloadAlbumCover(string url, string targetPath, IImage smallCover)
        {
            IImage image;
            try
            {
                image = _imageDownloader.Download(url);
            }
            catch (Exception)
            {
                // A thrown download falls back to the small cover, which may itself be null.
                image = smallCover;
            }

            // A null result, either from the downloader or from a missing small cover, skips the
            // save.
            if (image != null)
            {
                SaveAlbumCover(image, targetPath);
            }
        }

        /// <summary>
        /// Any exception from writing the file is caught and dropped, so a failed save is invisible
        /// to the caller.
        /// </summary>
        private void SaveAlbumCover(IImage cover, string targetPath)
        {
            try
            {
                ImageTools.Instance.SaveImageToFile(cover, targetPath);
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
