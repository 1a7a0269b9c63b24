/*
 * A download of one content item that callers start, pause and stop, watching its state, rate and
 * progress through change notices.
 */
using System.ComponentModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IContentDownloader : INotifyPropertyChanged
    {
        ContentDownloaderState State { get; }
        double Rate { get; }
        double Progress { get; }
        long Transfered { get; }
        long FileSize { get; }

        void Start();
        void Stop();
        void Pause();
    }
}
