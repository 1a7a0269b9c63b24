/*
 * Records finished downloads into history storage by watching each download the manager adds. The
 * constructor subscribes to the manager's DownloadAdded event, and each added download is kept in
 * a list with its downloader's PropertyChanged hooked. When a downloader's State becomes Complete,
 * the track, info and target path are added to storage. On Complete, Cancelled or Error, the
 * handler is unhooked and the download is dropped from the list. Download threads share that list,
 * and one lock object guards it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.Logic.Models;
using MyDownloader.Core;

namespace VALMEBEX.Player.Logic.History
{
    public class HistoryController
    {
        IHistoryStorage _historyStorage;
        IDownloadManager _downloadManager;
        List<Download> _subscribingDownloads;
        object _subscribingDownloadsLock;

        public HistoryController(IHistoryStorage historyStorage, IDownloadManager downloadManager)
        {
            _subscribingDownloadsLock = new object();
            _historyStorage = historyStorage;
            _subscribingDownloads = new List<Download>();
            _downloadManager = downloadManager;
            _downloadManager.DownloadAdded += OnDownloadAdded;
        }

        void OnDownloadAdded(Download download)
        {
            lock(_subscribingDownloadsLock)
            {
                // The download is listed before its handler is hooked, so any State change raised
                // afterwards finds it in the list.
                _subscribingDownloads.Add(download);
            }
            download.Downloader.PropertyChanged += OnDownloaderStateChanged;
        }

        private void OnDownloaderStateChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "State")
            {
                // Downloads are matched by downloader reference. A sender that is not an
                // IContentDownloader, or one no longer listed, is ignored.
                var downloader = sender as IContentDownloader;
                if (downloader == null)
                    return;

                Download download = null;
                lock(_subscribingDownloadsLock)
                {
                    download = _subscribingDownloads.FirstOrDefault(x => x.Downloader == downloader);
                }
                if (download != null)
                {
                    // States other than these three leave the download listed and its handler
                    // hooked.
                    switch (downloader.State)
                    {
                        case ContentDownloaderState.Complete:
                            // Downloads complete on their own threads, and the history collection
                            // can't be changed while its handlers run, so additions go one at a time.
                            lock (_subscribingDownloadsLock)
                            {
                                // A failure to store is swallowed, so the unhook and removal below
                                // still run and the download leaves the list.
                                try
                                {
                                    _historyStorage.Add(download.Track, download.Info, download.TargetPath);
                                }
                                catch (Exception)
                                {
                                }
                            }
                            download.Downloader.PropertyChanged -= OnDownloaderStateChanged;
                            lock (_subscribingDownloadsLock)
                            {
                                _subscribingDownloads.Remove(download);
                            }
                            break;
                        case ContentDownloaderState.Cancelled:
                        case ContentDownloaderState.Error:
                            download.Downloader.PropertyChanged -= OnDownloaderStateChanged;
                            lock(_subscribingDownloadsLock)
                            {
                                _subscribingDownloads.Remove(download);
                            }
                            break;
                    }
                }
            }
        }
    }
}
