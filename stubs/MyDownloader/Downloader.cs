/*
 * Stand-in for MyDownloader's plain downloader: fetches the content's playback URL over HTTP into
 * the target path, reporting state, progress (0-100), bytes and rate. Pause holds the transfer;
 * Start resumes a paused one.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.Player.PluginCommons;

namespace MyDownloader.Core
{
    public class Downloader : IContentDownloader
    {
        private readonly Download _download;
        private readonly ManualResetEventSlim _running = new ManualResetEventSlim(true);
        private CancellationTokenSource _cancellation;
        private ContentDownloaderState _state;
        private double _rate;
        private double _progress;
        private long _transfered;
        private long _fileSize;

        public Downloader(Download download)
        {
            _download = download;
        }

        public ContentDownloaderState State { get { return _state; } private set { Set(ref _state, value, "State"); } }
        public double Rate { get { return _rate; } private set { Set(ref _rate, value, "Rate"); } }
        public double Progress { get { return _progress; } private set { Set(ref _progress, value, "Progress"); } }
        public long Transfered { get { return _transfered; } private set { Set(ref _transfered, value, "Transfered"); } }
        public long FileSize { get { return _fileSize; } private set { Set(ref _fileSize, value, "FileSize"); } }

        public event PropertyChangedEventHandler PropertyChanged;

        public void Start()
        {
            if (State == ContentDownloaderState.Paused)
            {
                _running.Set();
                State = ContentDownloaderState.Loading;
                return;
            }
            _cancellation = new CancellationTokenSource();
            State = ContentDownloaderState.Loading;
            Task.Factory.StartNew(Run, TaskCreationOptions.LongRunning);
        }

        public void Pause()
        {
            _running.Reset();
            State = ContentDownloaderState.Paused;
        }

        public void Stop()
        {
            if (_cancellation != null)
            {
                _cancellation.Cancel();
            }
        }

        private void Run()
        {
            var token = _cancellation.Token;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_download.TargetPath)));
                var request = WebRequest.Create(((IPlaybackUrlProvider)_download.Info).PlaybackUrl);
                using (var response = request.GetResponse())
                using (var input = response.GetResponseStream())
                using (var output = File.Create(_download.TargetPath))
                {
                    FileSize = response.ContentLength;
                    var buffer = new byte[64 * 1024];
                    var clock = Stopwatch.StartNew();
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        _running.Wait(token);
                        output.Write(buffer, 0, read);
                        Transfered += read;
                        Rate = Transfered / Math.Max(clock.Elapsed.TotalSeconds, 0.001);
                        Progress = FileSize > 0 ? 100.0 * Transfered / FileSize : 0;
                    }
                }
                token.ThrowIfCancellationRequested();
                Rate = 0;
                Progress = 100;
                State = ContentDownloaderState.Complete;
            }
            catch (OperationCanceledException)
            {
                State = ContentDownloaderState.Cancelled;
            }
            catch (Exception)
            {
                State = ContentDownloaderState.Error;
            }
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
