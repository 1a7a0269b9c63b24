/*
 * Models one extraction attempt for a video: its track list, best labelled quality, metadata and
 * player, plus the chain of earlier attempts. Each new attempt copies the previous attempt's
 * States and appends itself. Flags such as IsAgeRestrictedVideo therefore report whether any
 * attempt in the chain hit that status, while IsSuccessfullyExtracted looks only at this attempt.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;

namespace SupportedSite.YoutubeParsers
{ 
    #region Classes

    public class YoutubeVideo
    {
        #region Fields

        /// <summary>
        /// Ordered history of attempts, oldest first; the constructor always ends it with this
        /// instance.
        /// </summary>
        readonly List<YoutubeVideo> _states = new List<YoutubeVideo>();
        readonly YoutubePlayer _player;

        #endregion

        #region Properties

        public List<YoutubeTrackEntity> Qualities { get; }

        public Quality BestQuality { get; }

        public PlayabilityStatus PlayabilityStatus => _player.PlayabilityStatus;

        public MetaVideoInfo MetaInfo { get; }

        /// <summary>
        /// Qualities must be non-null here and in SelectMaxQuality, since both enumerate it.
        /// </summary>
        public bool IsSuccessfullyExtracted => Qualities.Any() && PlayabilityStatus.IsOk;

        public bool IsGcr => Qualities.Any() && Qualities.IsGcr();

        public bool IsAgeRestrictedVideo => _states.Any(v => v.PlayabilityStatus.IsLoginRequired);

        public bool IsCountryDepended => _states.Any(v => v.PlayabilityStatus.IsUnplayable);

        public bool IsError => _states.Any(v => v.PlayabilityStatus.IsError) || _states.Any(v => v.PlayabilityStatus.IsLiveStreamOffline);

        public List<YoutubeVideo> States => _states;

        public YoutubePlayer Player => _player;

        public bool IsUsedLocalDecipher { get; }

        public bool IsUsedRemoteDecipher { get; }

        public bool IsAuthorizationYoutubeCookieUsed { get; }

        #endregion

        public YoutubeVideo(List<YoutubeTrackEntity> qualities, MetaVideoInfo metaInfo, YoutubePlayer player, YoutubeVideo youtubeVideoState = null, bool isUsedLocalDecipher = false, bool isUsedRemoteDecipher = false, bool isAuthorizationYoutubeCookieUsed = false)
        {
            Qualities = qualities;
            BestQuality = SelectMaxQuality(qualities);
            MetaInfo = metaInfo;
            this._player = player;

            // Copying the earlier chain before adding this keeps the order; for example, a third
            // attempt ends with three states, the last being itself.
            if (youtubeVideoState != null)
                this._states.AddRange(youtubeVideoState.States);

            this._states.Add(this);

            IsUsedLocalDecipher = isUsedLocalDecipher;
            IsUsedRemoteDecipher = isUsedRemoteDecipher;
            IsAuthorizationYoutubeCookieUsed = isAuthorizationYoutubeCookieUsed;
        }

        Quality SelectMaxQuality(IList<YoutubeTrackEntity> trackEntities)
        {
            var qualities = trackEntities.Select(q => q.QualityInfo);
            // The first entry with a label seeds the maximum; with no labelled entries BestQuality
            // is null.
            var result = qualities.FirstOrDefault(quality => !string.IsNullOrEmpty(quality.QualityLabel));
            if (result == null)
                return null;
            
            // Takes the first run of digits, so "1080p60" gives 1080; a non-empty label without
            // digits makes int.Parse throw FormatException.
            var maxQualityLabel = int.Parse(Regex.Match(result.QualityLabel, "\\d+").Value);

            foreach (var quality in qualities)
            {
                if (string.IsNullOrEmpty(quality.QualityLabel))
                    continue;

                var qualityLabel = int.Parse(Regex.Match(quality.QualityLabel, "\\d+").Value);

                // Only a strictly greater number wins, so ties keep the earlier entry; labels
                // 720p, 1080p60, 1080p yield 1080p60.
                if (qualityLabel <= maxQualityLabel)
                    continue;

                result = quality;
                maxQualityLabel = qualityLabel;
            }

            return result;
        }
    }

    #endregion
}
