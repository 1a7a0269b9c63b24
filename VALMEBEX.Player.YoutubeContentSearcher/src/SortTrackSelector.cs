/*
 * Chooses a video for a track. When the first candidate can be bought, it is fetched through the
 * track provider and returned at once; otherwise the base Selector, built with the fingerprint
 * provider, comparer and processing context, makes the choice.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;
    using VALMEBEX.Player.YoutubeContentSearcher.Entries;
    using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;

    public class SortTrackSelector : Selector
    {
        #region Fields
        private ITrackProvider _trackProvider;
    
        #endregion
        #region Constructor
        public SortTrackSelector(ITrackProvider trackProvider, IFingerprintsProvider fingerprintsProvider, IFingerprintsComparer fingerprintsComparer, IProcessingContext processingContext) 
                        : base(fingerprintsProvider, fingerprintsComparer,processingContext)
        {
            if (trackProvider == null)
            {
                throw new ArgumentNullException("trackProvider");
            }
            _trackProvider = trackProvider;
        }

        #endregion
        public override YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
        {
            // An empty array is rejected with the same ArgumentNullException as null.
            if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
            {
                throw new ArgumentNullException("youtubeVideoEntries");
            }
            // Only the first entry is checked, so the array order decides which candidate gets
            // this shortcut. Its LocalEntry is filled from ObtainTrack before it is returned.
            if (youtubeVideoEntries[0].CanBuyContent)
            {
                youtubeVideoEntries[0].LocalEntry = _trackProvider.ObtainTrack(youtubeVideoEntries[0]);

                return youtubeVideoEntries[0];
             }
            return base.Select(standardEntry,youtubeVideoEntries);
        }
    }
}
