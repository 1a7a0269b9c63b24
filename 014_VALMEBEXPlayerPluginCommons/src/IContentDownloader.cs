using System.ComponentModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IContentDownloader : INotifyPropertyChanged
    {
        ContentDownloaderState State { get; }
        double Rate { get; }
        double Progress { get; }

        void Start();
        void Stop();
        void Pause();
    }
}
