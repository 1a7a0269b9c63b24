/*
 * Shared base for album, artist and track data: links, an identifier and a preview event that
 * DownloadPreviewAsync raises.
 */
using System.Threading;

namespace VALMEBEX.Miscellaneous.Interface
{
    public class Common
    {        
        public delegate void PreviewDownloadHandler();

        public event PreviewDownloadHandler PreviewDownloadEvent;

        public string Url { get; set; }
        
        public string PreviewUrl { get; set; }
        
        public string Id { get; set; }

        public void DownloadPreviewAsync()
        {
            // Nothing is fetched here; handlers run later on a thread-pool thread, not on the
            // caller's thread.
            ThreadPool.QueueUserWorkItem(o =>
            {
                if (PreviewDownloadEvent != null)
                    PreviewDownloadEvent();
            });
        }
    }
}
