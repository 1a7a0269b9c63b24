/*
 * Wraps another entry provider and reorders its results by how well each video matches the
 * requested track. It first derives a normalized "artist track" string into fields, then scores
 * each fetched entry on title similarity, duration gap and trusted words, and splits the entries
 * into suitable and unsuitable groups by the comparer's thresholds. The suitable group is sorted,
 * its leading entries get CanBuyContent from their video pages, and then it is sorted again; the
 * unsuitable group is sorted separately and appended after it. No entries are dropped, so
 * resultEntriesCount only limits how many pages are fetched.
 */
using VALMEBEX.Player.YoutubeContentSearcher.YoutubeSorted;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Tools;
using VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage;

using SimMetricsApi;
using SimMetricsMetricUtilities;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using ITrack = VALMEBEX.Player.PluginCommons.ITrack;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeApiSortedVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        const string YoutubeDomain = "http://youtube.com";
        const string YoutubeLanguagePreferences = "&gl=US&hl=en";
        /// <summary>
        /// Matched against the lowercased title, so lowercase patterns are enough;
        /// "album\s*version" also accepts "albumversion" or several spaces.
        /// </summary>
        private const string TitleTrustedWords = @"(original)|(lyrics)|(official)|(translation)|(album\s*version)";
        /// <summary>
        /// Four-digit years from 1900 to 2099; it also matches inside longer digit runs, such as
        /// "2015" within "20155".
        /// </summary>
        const string TitleYear = @"(19|20)[\d]{2}";

        private readonly IYoutubeVideoPageParser _youtubeVideoPageParser;

        private readonly Regex _titleTrustedWords;
        private readonly Regex _titleYear;

        /// <summary>
        /// Set by ProcessOriginalTrack and read by FillSortingMetrics in the same call, so one
        /// GetEntries call must finish before another starts on this instance.
        /// </summary>
        private string _originalTitleLowerProcessed;
        private HashSet<string> _excludes;

        private IYoutubeVideoEntriesProvider _youtubeApiEntriesProvider;

        private AbstractStringMetric _levenstein = new Levenstein();
        
        public YoutubeApiSortedVideoEntriesProvider(
            IYoutubeVideoEntriesProvider youtubeApiEntriesProvider,
            IYoutubeVideoPageParser youtubeVideoPageParser)
        {
            _youtubeApiEntriesProvider = youtubeApiEntriesProvider;
            _titleTrustedWords = new Regex(TitleTrustedWords, RegexOptions.Compiled);
            _titleYear = new Regex(TitleYear, RegexOptions.Compiled);
            _excludes = new HashSet<string>();
            _youtubeVideoPageParser = youtubeVideoPageParser;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            // Must run before FillSortingMetrics, which compares every title against the fields
            // set here.
            ProcessOriginalTrack(track);
            var entries = _youtubeApiEntriesProvider.GetEntries(track, resultEntriesCount, processingEntriesCount);
            FillSortingMetrics(entries, track);
            YoutubeVideoEntry[] separatedEntries;
            // Entries below the title threshold or above the duration threshold move to
            // separatedEntries, and the rest continue as entries.
            entries = SeparateNotSuitableEntries(entries, out separatedEntries);

            SortEntries(entries, resultEntriesCount);
            SortSeparatedEntries(separatedEntries);

            return MergeWithSeparatedEntries(entries, separatedEntries);
        }
        
        private void FillSortingMetrics(YoutubeVideoEntry[] entries, ITrack track)
        {
            int srCounter = 0;
            foreach (var youtubeVideoEntry in entries)
            {
                // Lowercased with the invariant culture so trusted-word matching and similarity do
                // not depend on the machine's locale.
                var titleLower = youtubeVideoEntry.Title.ToLower(CultureInfo.InvariantCulture);

                bool trusted = _titleTrustedWords.IsMatch(titleLower);
                var titleProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
                var similarity = _levenstein.GetSimilarity(titleProcessed, _originalTitleLowerProcessed);
                // Absolute gap in whole seconds; for example, a 215.4 s track and a 212 s video
                // give round(3.4) = 3.
                var difference = (int)Math.Round(Math.Abs(track.Duration.TotalSeconds - youtubeVideoEntry.Duration.TotalSeconds));

                youtubeVideoEntry.TitleSimilarity = similarity;
                youtubeVideoEntry.DurationDifference = difference;
                youtubeVideoEntry.HasTrustedWords = trusted;
                // Records the entry's position in the wrapped provider's array before any sorting,
                // so the third entry gets 2.
                youtubeVideoEntry.SearchResultIndex = srCounter;
                srCounter++;
            }
        }

        private YoutubeVideoEntry[] SeparateNotSuitableEntries(YoutubeVideoEntry[] entries, out YoutubeVideoEntry[] separatedEntries)
        {
            var suitableVideoEntries = new List<YoutubeVideoEntry>();
            var separatedVideoEntries = new List<YoutubeVideoEntry>();

            foreach (var videoEntry in entries)
            {
                bool notSuitableByTitle = videoEntry.TitleSimilarity < YoutubeVideoEntryComparer.TitleSimilarityThreshold;
                bool notSuitableByDuration = videoEntry.DurationDifference > YoutubeVideoEntryComparer.DurationDifferenceThreshold;

                if (notSuitableByTitle || notSuitableByDuration)
                {
                    // Both flags are stored so a consumer can tell which test failed, although
                    // either one alone separates the entry.
                    videoEntry.NotSuitableByTitle = notSuitableByTitle;
                    videoEntry.NotSuitableByDuration = notSuitableByDuration;
                    separatedVideoEntries.Add(videoEntry);
                    continue;
                }

                suitableVideoEntries.Add(videoEntry);
            }

            separatedEntries = separatedVideoEntries.ToArray();

            return suitableVideoEntries.ToArray();
        }

        private void SortEntries(YoutubeVideoEntry[] entries, int resultEntriesCount)
        {
            var comparer = new YoutubeVideoEntryComparer(entries.Length);
            Array.Sort(entries, comparer);

            // Only the first resultEntriesCount entries in sorted order get a video-page request;
            // for example, 12 suitable entries and a count of 5 mean five page downloads.
            var fetchResultsLength = Math.Min(entries.Length, resultEntriesCount);
            for (var i = 0; i < fetchResultsLength; i++)
            {
                entries[i].CanBuyContent = ObtainCanBuyContent(entries[i]);
            }

            // Sorting again after CanBuyContent is set lets the final order reflect the new flags,
            // while entries beyond the fetched range keep whatever value they already had.
            Array.Sort(entries, comparer);
        }

        private void ProcessOriginalTrack(ITrack track)
        {
            // Cleared first so years from the previous track do not affect this one.
            _excludes.Clear();

            // For example, artist "Band" and track "Song 1999" give "band song 1999", which puts
            // "1999" into the exclude set.
            var originalTitleLower = (track.ArtistName + " " + track.TrackName).ToLower(CultureInfo.InvariantCulture);

            foreach (Match match in _titleYear.Matches(originalTitleLower))
            {
                _excludes.Add(match.Value);
            }

            // The same exclude set is later passed with every candidate title, so both sides are
            // processed with the same years.
            _originalTitleLowerProcessed = YoutubeTitleProcessor.ProcessTitle(originalTitleLower, _excludes);
        }
        
        private bool ObtainCanBuyContent(YoutubeVideoEntry entry)
        {
            // Entry URLs are site-relative paths like those UrlFromStr builds, so the domain is
            // prefixed and US and English parameters are appended.
            string url = YoutubeDomain + entry.Url + YoutubeLanguagePreferences;
            var youtubeVideoPageInfo = _youtubeVideoPageParser.Parse(url);
            return youtubeVideoPageInfo.CanBuyContent;
        }

        private void SortSeparatedEntries(YoutubeVideoEntry[] separatedEntries)
        {
            var comparer = new YoutubeVideoEntryComparer(separatedEntries.Length);
            Array.Sort(separatedEntries, comparer);
        }

        private YoutubeVideoEntry[] MergeWithSeparatedEntries(YoutubeVideoEntry[] entries, YoutubeVideoEntry[] separatedEntries)
        {
            // Suitable entries go at the start and separated ones right after them; for example, 3
            // and 2 entries fill indices 0–2 and 3–4.
            var result = new YoutubeVideoEntry[entries.Length + separatedEntries.Length];
            entries.CopyTo(result, 0);
            separatedEntries.CopyTo(result, entries.Length);
            return result;
        }
    }
}
