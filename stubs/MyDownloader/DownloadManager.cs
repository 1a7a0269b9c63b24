/*
 * Stand-in for the MyDownloader download manager: only the members the code calls. Each added
 * download gets its downloader from the factory by the content's host (its ProviderId, e.g.
 * "youtube.com"); a few run at a time, the rest wait in order, and the manager sums their
 * progress, bytes, rate and time left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.PluginCommons;

namespace MyDownloader.Core
{
    public class Download
    {
        public IContentInfo Info { get; set; }
        public ITrack Track { get; set; }
        public string TargetPath { get; set; }
        public IContentDownloader Downloader { get; set; }
    }

    public interface IDownloaderFactory
    {
        IContentDownloader Create(Download download);
    }

    public class DownloaderFactory : IDownloaderFactory
    {
        private readonly Dictionary<string, Func<Download, IContentDownloader>> _creators;

        public DownloaderFactory(Dictionary<string, Func<Download, IContentDownloader>> creators)
        {
            _creators = creators;
        }

        public IContentDownloader Create(Download download)
        {
            Func<Download, IContentDownloader> creator;
            if (!_creators.TryGetValue(Convert.ToString(download.Info.ProviderId), out creator))
            {
                throw new NotSupportedException("No downloader for " + download.Info.ProviderId);
            }
            return creator(download);
        }
    }

    public interface IDownloadManager : INotifyPropertyChanged
    {
        double Progress { get; }
        long Transfered { get; }
        long TotalDownloadSize { get; }
        double Rate { get; }
        TimeSpan Left { get; }

        /// <summary>
        /// Returns true when the download waits behind others, false when it started at once.
        /// </summary>
        bool Add(Download download);
        void Remove(Download download);
        void ForceRemove(Download download);

        event Action<Download> DownloadAdded;
    }

    public class DownloadManager : IDownloadManager
    {
        private const int MaxActiveDownloads = 3;

        private readonly IDownloaderFactory _factory;
        private readonly List<Download> _downloads = new List<Download>();
        private readonly HashSet<Download> _started = new HashSet<Download>();
        private readonly object _lock = new object();
        private double _progress;
        private long _transfered;
        private long _totalDownloadSize;
        private double _rate;
        private TimeSpan _left = TimeSpan.MaxValue;

        public DownloadManager(IDownloaderFactory factory)
        {
            _factory = factory;
        }

        public double Progress { get { return _progress; } }
        public long Transfered { get { return _transfered; } }
        public long TotalDownloadSize { get { return _totalDownloadSize; } }
        public double Rate { get { return _rate; } }
        public TimeSpan Left { get { return _left; } }

        public event Action<Download> DownloadAdded;
        public event PropertyChangedEventHandler PropertyChanged;

        public bool Add(Download download)
        {
            download.Downloader = _factory.Create(download);
            download.Downloader.PropertyChanged += OnDownloaderPropertyChanged;
            lock (_lock)
            {
                _downloads.Add(download);
            }
            var handler = DownloadAdded;
            if (handler != null)
            {
                handler(download);
            }
            StartWaiting();
            lock (_lock)
            {
                return !_started.Contains(download);
            }
        }

        public void Remove(Download download)
        {
            download.Downloader.PropertyChanged -= OnDownloaderPropertyChanged;
            lock (_lock)
            {
                _downloads.Remove(download);
                _started.Remove(download);
            }
            Update();
            StartWaiting();
        }

        public void ForceRemove(Download download)
        {
            Remove(download);
        }

        private static bool IsOver(IContentDownloader downloader)
        {
            return downloader.State == ContentDownloaderState.Complete
                   || downloader.State == ContentDownloaderState.Cancelled
                   || downloader.State == ContentDownloaderState.Error;
        }

        private void StartWaiting()
        {
            var toStart = new List<Download>();
            lock (_lock)
            {
                var active = _started.Count(d => !IsOver(d.Downloader));
                foreach (var download in _downloads.Where(d => !_started.Contains(d)).Take(MaxActiveDownloads - active))
                {
                    _started.Add(download);
                    toStart.Add(download);
                }
            }
            foreach (var download in toStart)
            {
                download.Downloader.Start();
            }
        }

        private void OnDownloaderPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            Update();
            if (args.PropertyName == "State" && IsOver((IContentDownloader)sender))
            {
                StartWaiting();
            }
        }

        private void Update()
        {
            List<IContentDownloader> downloaders;
            lock (_lock)
            {
                downloaders = _downloads.Select(d => d.Downloader).ToList();
            }
            var total = downloaders.Sum(d => d.FileSize);
            var transfered = downloaders.Sum(d => d.Transfered);
            var rate = downloaders.Where(d => !IsOver(d)).Sum(d => d.Rate);
            Set(ref _progress, downloaders.Count == 0 ? 0 : downloaders.Average(d => d.Progress) / 100, "Progress");
            Set(ref _transfered, transfered, "Transfered");
            Set(ref _totalDownloadSize, total, "TotalDownloadSize");
            Set(ref _rate, rate, "Rate");
            Set(ref _left, rate > 0 && total >= transfered ? TimeSpan.FromSeconds((total - transfered) / rate) : TimeSpan.MaxValue, "Left");
        }

        private void Set<T>(ref T field, T value, string name)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}

namespace MyDownloader.Core.Extensions
{
    public interface IExtension
    {
    }
}

namespace MyDownloader.Extension.Protocols
{
    using MyDownloader.Core.Extensions;

    public class HttpFtpProtocolExtension : IExtension
    {
    }
}
