/*
 * Builds the object graph that the YouTube searcher reads from: one infrastructure made of process
 * and network parts, three separate direct-link parsers, the entry providers built on them, and an
 * iTunes-backed standard entry provider. Both constructors store the audio-only notifier and then
 * call Initialize, so the notifier must be set before it runs. Initialize reads the current
 * audio-only mode and pushes it into all three parsers through IsAudioOnlyContentAllowed. It then
 * subscribes to the notifier's enabled and disabled events so later mode changes reach every
 * parser. Parsers come from the virtual GetYoutubeDirectLinkParser, so a subclass can supply its
 * own.
 */
using static VALMEBEX.Miscellaneous.Tools.WebHelper;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.AudioExtractor.Youtube;
using VALMEBEX.Player.Infrastructure.Abstract;
using VALMEBEX.Player.Infrastructure.Implementation;
using VALMEBEX.Player.YoutubeContentSearcher.YoutubeSorted;
using VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    /// <summary>
    ///For refreshing YoutubeDirectLinkParser when audio-only mode is changed.
    /// </summary>
    public class YoutubeContentSearchContext
    {
        /// <summary>
        /// Passed to every parser the default factory builds. It is protected so an overriding
        /// factory can use it. The one-argument constructor leaves it at its default, null.
        /// </summary>
        protected readonly ITimestampDependedSignatureDecipher _timestampDependedSignatureDecipher;

        /// <summary>
        /// For refreshing YoutubeDirectLinkParser when audio-only mode is changed.
        /// </summary>
        private IYoutubeExtendedParser _primaryYoutubeParser;
        /// <summary>
        /// Feeds the API-based chain, which is the second provider given to the switcher.
        /// </summary>
        private IYoutubeExtendedParser _emergencyYoutubeParser;
        /// <summary>
        /// Feeds only YoutubeDirectVideoIdEntriesProvider; each provider chain owns its own parser
        /// instance.
        /// </summary>
        private IYoutubeExtendedParser _directVideoIdYoutubeParser;

        /// <summary>
        /// For being able to track IsAudioOnlyMode property.
        /// </summary>
        private readonly IAudioOnlyModeChangeNotifier _audioOnlyChangeNotifier;

        public IYoutubeVideoEntriesProvider YoutubeVideoEntriesProvider { get; private set; }

        public IYoutubeVideoEntriesProvider YoutubeDirectVideoIdEntriesProvider { get; private set; }

        public IStandardEntryProvider StandardEntryProvider { get; private set; }

        public YoutubeContentSearchContext(IAudioOnlyModeChangeNotifier audioOnlyChangeNotifier, ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher)
        {
            _audioOnlyChangeNotifier = audioOnlyChangeNotifier;
            _timestampDependedSignatureDecipher = timestampDependedSignatureDecipher;
            Initialize();
        }

        public YoutubeContentSearchContext(IAudioOnlyModeChangeNotifier audioOnlyChangeNotifier)
        {
            _audioOnlyChangeNotifier = audioOnlyChangeNotifier;
            Initialize();
        }

        /// <summary>
        /// The getter is true only when all three parsers agree on true. The setter writes the same
        /// value to each of them, so after any set they agree again.
        /// </summary>
        public bool IsAudioOnlyContentAllowed
        {
            get
            {
                return _primaryYoutubeParser.IsAudioOnlyContentAllowed &&
                       _emergencyYoutubeParser.IsAudioOnlyContentAllowed &&
                       _directVideoIdYoutubeParser.IsAudioOnlyContentAllowed;
            }
            set
            {
                _primaryYoutubeParser.IsAudioOnlyContentAllowed = value;
                _emergencyYoutubeParser.IsAudioOnlyContentAllowed = value;
                _directVideoIdYoutubeParser.IsAudioOnlyContentAllowed = value;
            }
        }

        #region factory methods
        /// <summary>
        /// For being able to track IsAudioOnlyMode property.
        /// </summary>
        public static YoutubeContentSearchContext CreateDefault(IAudioOnlyModeChangeNotifier audioOnlyChangeNotifier)
        {
            return new YoutubeContentSearchContext(audioOnlyChangeNotifier);
        }

        public static YoutubeContentSearchContext CreateDefault(IAudioOnlyModeChangeNotifier audioOnlyChangeNotifier, ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher)
        {
            return new YoutubeContentSearchContext(audioOnlyChangeNotifier, timestampDependedSignatureDecipher);
        }
        #endregion

        #region private help functions

        /// <summary>
        /// Runs from the constructor. An override of GetYoutubeDirectLinkParser therefore executes
        /// before a subclass's own constructor body and cannot rely on fields set there.
        /// </summary>
        private void Initialize()
        {
            var processInfrastructure = new ProcessInfrastructure();
            var networkInfrastructure = new NetworkInfrastructure();
            IInfrastructure infrastructure = new VALMEBEX.Player.Infrastructure.Implementation.Infrastructure(processInfrastructure, networkInfrastructure);

            var audioMode = _audioOnlyChangeNotifier.IsAudioOnlyMode;
            _primaryYoutubeParser = GetYoutubeDirectLinkParser(audioMode);
            // Search chain backed by the shared infrastructure, resolving links with the primary
            // parser.
            var entriesProvider = new YoutubeSortedVideoEntriesProvider(infrastructure, _primaryYoutubeParser);

            YoutubeApiRequester requester = new YoutubeApiRequester();
            // Alternative chain: API requests produce entries, which the page parser and sorted
            // provider then refine.
            var youtubeVideoEntriesProvider = new YoutubeApiSortedVideoEntriesProvider(new YoutubeApiVideoEntriesProvider(requester), new YoutubeVideoPageParser());

            _emergencyYoutubeParser = GetYoutubeDirectLinkParser(audioMode);
            var directLinkEntriesProvider = new YoutubePlayableVideoEntriesProvider(youtubeVideoEntriesProvider, _emergencyYoutubeParser);

            // The switcher receives both chains, the infrastructure-based one first.
            YoutubeVideoEntriesProvider = new YoutubeVideoEntriesProviderSwitcher(entriesProvider, directLinkEntriesProvider);



            /*
                A new YoutubeVideoEntriesProvider for searching by VideoId.
            */
            _directVideoIdYoutubeParser = GetYoutubeDirectLinkParser(audioMode);
            YoutubeDirectVideoIdEntriesProvider = new YoutubeDirectVideoIdEntriesProvider(infrastructure, _directVideoIdYoutubeParser);


            StandardEntryProvider = new ItunesStandardEntryProvider(infrastructure);

            // Syncs all three parsers to the current mode before subscribing, so no change between
            // construction and subscription is needed to make them consistent.
            IsAudioOnlyContentAllowed = _audioOnlyChangeNotifier.IsAudioOnlyMode;
            // The lambdas capture this context, so the notifier keeps it reachable. Nothing here
            // removes the handlers.
            _audioOnlyChangeNotifier.AudioOnlyModeEnabled += () => IsAudioOnlyContentAllowed = true;
            _audioOnlyChangeNotifier.AudioOnlyModeDisabled += () => IsAudioOnlyContentAllowed = false;
        }

        /// <summary>
        /// Each call returns a fresh parser with its own WebContext, all sharing the same decipher
        /// field.
        /// </summary>
        protected virtual IYoutubeExtendedParser GetYoutubeDirectLinkParser(bool isAudioMode)
        {
            return new YoutubeDirectLinkParser(_timestampDependedSignatureDecipher, new WebContext());
        }
        #endregion
    }
}
