/*
 * Exposes the download services. DefaultHistoryContext reads DownloadManager from it to build its
 * HistoryController, and IContentLoadController is the type DefaultPlaybackContext needs to build
 * its player.
 */
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.UI.Tools;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using System.Collections.Generic;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IDownloadContext
    {
        IDownloadManager DownloadManager { get; }

        List<IExtension> Extension { get; }
        
        IContentLoadController ContentLoadController { get; }
        
        IAlbumCoverDownloader AlbumCoverDownloader { get; }
        
        DownloadStateController DownloadStateController { get; }
    }
}
