/*
 * Builds the search services for browsing download history rather than searching online, all
 * around one HistoryStorage instance. The searcher factory, the history controller and the direct
 * search controller all share that storage. The constructor rejects a null download context and
 * then calls InitializeContext. InitializeContext creates the storage, wires the searchers and the
 * cover validator, passes the storage and the download manager to HistoryController, and binds the
 * storage to a file under the user's application-data folder. Last, it sets up YouTube video-id
 * extraction.
 */
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.History;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.UI.Properties;
using VALMEBEX.Player.UI.Search.GenreInfo;
using VALMEBEX.Player.UI.Tools;
using System;
using System.Collections.Generic;
using System.IO;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    internal class DefaultHistoryContext : IHistoryContext
    {
        private HistoryController _historyController;

        public DefaultHistoryContext(IDownloadContext downloadContext)
        {
            // The null check must come first, because InitializeContext reads DownloadManager from
            // this argument.
            if (downloadContext == null)
            {
                throw new ArgumentNullException("downloadContext");
            }

            InitializeContext(downloadContext);
        }
        
        public IInfoSearchController InfoSearchController { get; private set; }

        public IAlbumCoverValidator CoverValidator { get; private set; }

        public IGenreInfoLoader GenreInfoLoader { get; private set; }
        
        /// <summary>
        /// Reading Suggestor always throws NotSupportedException, so code that holds this object as
        /// an ISearchContext must not ask it for suggestions.
        /// </summary>
        public ISuggestor Suggestor { get { throw new NotSupportedException(); } }

        public IHistoryStorage HistoryStorage { get; private set; }

        public DirectHistorySearchController DirectHistorySearchController { get; private set; }
        
        public ServiceAvailabilityChecker LastFmAvailabilityChecker { get; private set; }

        public IVideoIdExtractor VideoIdExtractor { get; private set; }
        
        private void InitializeContext(IDownloadContext downloadContext)
        {
            HistoryStorage = new HistoryStorage();

            var searcherFactory = new InfoSearcherFactoryHistory(HistoryStorage);
            InfoSearchController = new InfoSearchController(searcherFactory);
            
            var dummyCover = ImageTools.Instance.CreateImageFromNative(Resources.ImgUnknownAlbumCover);
            CoverValidator = new AlbumCoverValidationManager(dummyCover, LastFmApiKeyStorage.GetKey(), 3);

            _historyController = new HistoryController(HistoryStorage, downloadContext.DownloadManager);
            (HistoryStorage as HistoryStorage).BindToFile(GetHistoryPath());

            DirectHistorySearchController = new DirectHistorySearchController(HistoryStorage);

            // The first mask captures the id after watch?v= in a link, with or without the full
            // YouTube host in front. The second captures the quoted videoId value that follows a
            // videoRenderer key.
            var urlMarkupParsingMasks = new List<string>()
            {
                @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
                @""""+@"videoRenderer"+@".+?"+@"videoId"+@""""+@":"+@""""+@"(.+?)"+@""""
            };

            VideoIdExtractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), urlMarkupParsingMasks);
        }

        private string GetHistoryPath()
        {
            // The path is the roaming application-data folder, then a fixed subfolder, then the
            // history file name.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Mp3jam",
                "DownloadsHistory.xml");
        }
    }
}
