/*
 * Builds the online search services from the application context, all created once in the
 * constructor and exposed through read-only properties. Searchers come through a context-dependent
 * factory. A cover validator and the Last.fm suggestor both use the stored Last.fm API key. A
 * genre loader, a Last.fm availability checker and a YouTube video-id extractor complete the set.
 * The suggestor combines the Last.fm suggestor with a YouTube suggestor.
 */
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.Logic.Mobile.Search.LastFm;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Logic.Suggestions.LastFm;
using VALMEBEX.Player.Logic.Suggestions.Youtube;
using VALMEBEX.Player.UI.Properties;
using VALMEBEX.Player.UI.Search;
using VALMEBEX.Player.UI.Search.GenreInfo;
using VALMEBEX.Player.UI.Tools;
using System.Collections.Generic;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    internal class DefaultSearchContext : ISearchContext
    {
        /// <summary>
        /// This is the value handed to GenreInfoLoader, the only place it is used.
        /// </summary>
        private const int MaxGenresTopArtists = 100;

        private readonly IApplicationContext _applicationContext;
        
        public DefaultSearchContext(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;

            InitializeContext();
        }
        
        public IInfoSearchController InfoSearchController { get; private set; }

        public IAlbumCoverValidator CoverValidator { get; private set; }

        public IGenreInfoLoader GenreInfoLoader { get; private set; }

        public ISuggestor Suggestor { get; private set; }
        
        public ServiceAvailabilityChecker LastFmAvailabilityChecker { get; private set; }

        public IVideoIdExtractor VideoIdExtractor { get; private set; }

        private void InitializeContext()
        {
            var searcherFactory = new InfoSearcherContextDependedFactory(_applicationContext);
            InfoSearchController = new InfoSearchController(searcherFactory);

            var dummyCover = ImageTools.Instance.CreateImageFromNative(Resources.ImgUnknownAlbumCover);
            // The dummy cover comes from the unknown-album resource. The key is read from
            // LastFmApiKeyStorage each time it is needed, here and again for the request
            // generator.
            CoverValidator = new AlbumCoverValidationManager(dummyCover, LastFmApiKeyStorage.GetKey(), 3);

            GenreInfoLoader = new GenreInfoLoader(MaxGenresTopArtists);
            var lastFmSuggestor = new LastFmSuggestor(new LastFmRequestGenerator(LastFmApiKeyStorage.GetKey()));
            var extraInfoSuggestor = new YoutubeSuggestor();

            Suggestor = new LastFmImprovedByYoutubeSuggestor(lastFmSuggestor, extraInfoSuggestor);

            LastFmAvailabilityChecker = new ServiceAvailabilityChecker("ws.audioscrobbler.com");

            // These are the same two masks as in the history context: the id in a watch?v= link,
            // and a quoted videoId after a videoRenderer key.
            var urlMarkupParsingMasks = new List<string>()
            {
                @"href=""(?>https:\/\/www\.youtube\.com)?\/watch\?v=(.*?)""",
                @""""+@"videoRenderer"+@".+?"+@"videoId"+@""""+@":"+@""""+@"(.+?)"+@""""
            };

            VideoIdExtractor = new YoutubeSearchMarkupVideoIdExtractor(new YoutubeSearchUrlFormatter(), urlMarkupParsingMasks);
        }
    }
}
