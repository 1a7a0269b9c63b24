/*
 * Builds and holds the download-side services for the main application: a download manager that
 * picks a downloader by host, a content load controller that runs search through an aggregator, a
 * download state controller and an album cover downloader. The constructor does all the work in a
 * fixed order through InitializeContext, and the last step deletes a temporary folder under the
 * user's temp path. Search is assembled lazily. The controller keeps a delegate that, on each
 * creation, rebuilds the searcher list from the current settings and wraps it in an aggregator, so
 * a changed YouTube setting reaches the next aggregator without rebuilding the context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.YoutubeContentSearcher;
using MyDownloader.Core;
using MyDownloader.Core.Extensions;
using MyDownloader.Extension.Protocols;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    /// <summary>
    /// Class that contains all necessary download module for main application context.
    /// </summary>
    internal class DefaultDownloadContext : IDownloadContext
    {
        /// <summary>
        /// Constant for maximal count of existing content searchers.
        /// </summary>
        private const int ActiveContentSearchersMax = 1;

        /// <summary>
        /// Instance of the application context.
        /// </summary>
        private IApplicationContext _applicationContext;

        /// <summary>
        /// Initializes new instance of the <see cref="DefaultDownloadContext"/> class.
        /// </summary>
        public DefaultDownloadContext(IApplicationContext applicationContext)
        {
            // The field must be set before InitializeContext runs, because the searcher factories
            // read GlobalContext settings from it during initialization, and the download and
            // search delegates read PlaybackContext from it later.
            _applicationContext = applicationContext;
            InitializeContext();
        }

        /// <summary>
        /// Gets instance of the download manager.
        /// </summary>
        public IDownloadManager DownloadManager { get; private set; }

        /// <summary>
        /// Gets list of custom loaders.
        /// </summary>
        public List<IExtension> Extension { get; private set; }

        /// <summary>
        /// Gets instance of the content load controller.
        /// </summary>
        public IContentLoadController ContentLoadController { get; private set; }

        /// <summary>
        /// Fetches album covers at a fixed size of 250 by 250, set in InitializeContext.
        /// </summary>
        public IAlbumCoverDownloader AlbumCoverDownloader { get; private set; }

        public VALMEBEX.Player.UI.Tools.DownloadStateController DownloadStateController { get; private set; }

        /// <summary>
        /// Initializes all download context instances.
        /// </summary>
        private void InitializeContext()
        {
            // Downloads are routed by host key: the factory built in CreateDownloaderFactory maps
            // vk.com and youtube.com to their own downloaders.
            DownloadManager = new DownloadManager(CreateDownloaderFactory());

            Extension = new List<IExtension>()
            {
                new HttpFtpProtocolExtension(),
            };
            
            // The list built here is used only for the check below; the controller gets its
            // searchers from fresh calls through CreateContentSearchAggregator.
            var cacheContentSearchers = GetContentSearcherFactories();

            if (cacheContentSearchers == null || cacheContentSearchers.FirstOrDefault() == null)
            {
                throw new ContextInitializationException("DefaultDownloadContext", "Content searchers not found");
            }

            // Wrapping the aggregator method in a delegate means every Create call builds new
            // searcher instances instead of sharing one set.
            var delegatedFactory = new ContentSearcherDelegatedFactory(CreateContentSearchAggregator);

            // ActiveContentSearchersMax, which is 1, is passed as the limit on active content
            // searchers.
            ContentLoadController = new ContentLoadController(delegatedFactory, ActiveContentSearchersMax)
            {
                IsEnabled = true
            };
            DownloadStateController = new UI.Tools.DownloadStateController();

            AlbumCoverDownloader = new AlbumLargeCoverDownloader(
                new ImageSize(250, 250));

            // Runs last, so an earlier failure such as the missing-searcher exception leaves the
            // temporary folder in place.
            ClearCacheFolder();
        }

        private IEnumerable<IContentSearcherFactory> GetContentSearcherFactories()
        {
            var contentSearchersCache = new List<IContentSearcherFactory>();

            // A null setting counts as enabled, so YouTube search is on unless the setting is
            // explicitly false.
            if (_applicationContext.GlobalContext.SystemSettings.IsYoutubeContentEnabled ?? true)
            {
                contentSearchersCache.Add(InitializeYoutubeContentSearcherFactory());
            }

            // The LastFm factory is added whatever the setting says. It builds its searcher on a
            // YouTube search context made the same way as the YouTube searcher's.
            contentSearchersCache.Add(
                    new ContentSearcherDelegatedFactory(() =>
                        new LastFmContentSearcher(YoutubeContentSearchContext
                                                    .CreateDefault(new AudioOnlyModeChangeNullNotifier(),
                                                                   _applicationContext.PlaybackContext.TimestampDependedSignatureDecipher)))
                );

            return contentSearchersCache;
        }

        private PluginCommons.IContentSearcher CreateContentSearchAggregator()
        {
            return new ContentSearchAggregator(CreateContentSearchers());
        }

        /// <summary>
        /// Each call re-reads the settings through GetContentSearcherFactories and creates one
        /// searcher per factory in list order: YouTube first when enabled, then LastFm.
        /// </summary>
        private IEnumerable<PluginCommons.IContentSearcher> CreateContentSearchers()
        {
            var result = new List<PluginCommons.IContentSearcher>();

            foreach (var contentSearcherFactory in GetContentSearcherFactories())
            {
                result.Add(contentSearcherFactory.Create());
            }

            return result;
        }

        private IContentSearcherFactory InitializeYoutubeContentSearcherFactory()
        {
            return
                new ContentSearcherDelegatedFactory(() =>
                        new YoutubeContentSearcher.YoutubeContentSearcher(YoutubeContentSearchContext
                                                    .CreateDefault(new AudioOnlyModeChangeNullNotifier(),
                                                                   _applicationContext.PlaybackContext.TimestampDependedSignatureDecipher))
                        {
                            // Standard entry searching is switched off on this searcher only; the
                            // LastFm searcher keeps its own default.
                            IsStandardEntrySearchingEnabled = false
                        });
        }

        /// <summary>
        /// Creates instance of the downloader factory.
        /// </summary>
        private IDownloaderFactory CreateDownloaderFactory()
        {
            // Each YouTube download builds its own context when its downloader is created, reading
            // the decipher from PlaybackContext at that moment and naming the local MP4 audio
            // extractor and first-track selector types.
            return new DownloaderFactory(new Dictionary<string, Func<Download, PluginCommons.IContentDownloader>>
            {
                {"vk.com", (downloadInfo) => new Downloader(downloadInfo)},
                {"youtube.com", (downloadInfo) =>
                {
                    var context = YoutubeContentDownloadContext.Create(_applicationContext.PlaybackContext.TimestampDependedSignatureDecipher,
                                                                       typeof (AudioExtractor.LocalMp4VideoAudioExtractor),
                                                                       typeof (FirstTrackSelector),
                                                                       false,
                                                                       5);
                    return new YoutubeContentDownloader(downloadInfo, context);
                }}
            });
        }

        private void ClearCacheFolder()
        {
            var tempFolderDir = Path.Combine(Path.GetTempPath(), "mp3JamTemp");

            if (Directory.Exists(tempFolderDir))
            {
                // The delete is recursive, so files and subfolders left from an earlier run are
                // removed too.
                Directory.Delete(tempFolderDir, true);
            }
        }
    }
}
