/*
 * Extends YoutubeVideoEntriesProvider by scoring each parsed search result against the requested
 * track and reordering the results before the base class trims them. GetEntries prepares the
 * normalized track title and clears the unsuitable list; the base parser then calls
 * ProcessSearchResult for each result and ProcessVideoEntries once at the end. Results that fail
 * the title or duration threshold are held aside and appended after the sorted suitable ones, so
 * they reach the output only when too few suitable results fill resultEntriesCount. All per-call
 * state lives in fields, so calls on one instance must not overlap.
 */
using VALMEBEX.Player.Infrastructure.Abstract;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Tools;
using VALMEBEX.Player.YoutubeContentSearcher.YoutubeVideoPage;

using HtmlAgilityPack;

using SimMetricsApi;
using SimMetricsMetricUtilities;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

using ITrack = VALMEBEX.Player.PluginCommons.ITrack;

namespace VALMEBEX.Player.YoutubeContentSearcher.YoutubeSorted
{
    public class YoutubeSortedVideoEntriesProvider : YoutubeVideoEntriesProvider
    {
        const string YoutubeDomain = "http://youtube.com";
        const string YoutubeLanguagePreferences = "&gl=US&hl=en";
        const string TitleYear = @"(19|20)[\d]{2}";
        private const string TitleTrustedWords = @"(original)|(lyrics)|(official)|(translation)|(album\s*version)";

        private Regex _titleYear;
        private Regex _titleTrustedWords;

        private string _originalTitleLowerProcessed;
        private HashSet<string> _excludes;

        private AbstractStringMetric _levenstein = new Levenstein();

        private List<YoutubeVideoEntry> _notSuitableRecords;
        
        YoutubeVideoPageParser _youtubeVideoPageParser;

        public YoutubeSortedVideoEntriesProvider(IInfrastructure infrastructure, IYoutubeParser youtubeParser) : base(infrastructure, youtubeParser)
        {
            _titleYear = new Regex(TitleYear, RegexOptions.Compiled);
            _titleTrustedWords = new Regex(TitleTrustedWords, RegexOptions.Compiled);
            _youtubeVideoPageParser = new YoutubeVideoPageParser();
            _excludes = new HashSet<string>();
            _notSuitableRecords = new List<YoutubeVideoEntry>();
        }

        public override YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            ProcessOriginalTrack(track);
            // Cleared before the base call because ProcessSearchResult fills it during parsing and
            // ProcessVideoEntries appends its contents to the result.
            _notSuitableRecords.Clear();
            return base.GetEntries(track, resultEntriesCount, processingEntriesCount);
        }

        protected override YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex, string videoPageLink, string title, TimeSpan duration)
        {
            var titleLower = title.ToLower(CultureInfo.InvariantCulture);

            bool trusted = _titleTrustedWords.IsMatch(titleLower);
            var titleProcessed = YoutubeTitleProcessor.ProcessTitle(titleLower, _excludes);
            var similarity = _levenstein.GetSimilarity(titleProcessed, _originalTitleLowerProcessed);
            // Rounded absolute gap in seconds; a search result whose time could not be parsed has
            // zero duration, so its gap equals the track length.
            var difference = (int)Math.Round(Math.Abs(track.Duration.TotalSeconds - duration.TotalSeconds));

            var newVideoEntry = new YoutubeVideoEntry { Url = videoPageLink, Title = title, Duration = duration, TitleSimilarity = similarity, DurationDifference = difference, HasTrustedWords = trusted, SearchResultIndex = searchResultIndex};

            if (similarity < YoutubeVideoEntryComparer.TitleSimilarityThreshold || difference > YoutubeVideoEntryComparer.DurationDifferenceThreshold)
            {
                newVideoEntry.NotSuitableByTitle = similarity < YoutubeVideoEntryComparer.TitleSimilarityThreshold;
                newVideoEntry.NotSuitableByDuration = difference > YoutubeVideoEntryComparer.DurationDifferenceThreshold;
                _notSuitableRecords.Add(newVideoEntry);
                // Returning null tells the base parser not to add this result, but its processing
                // counter still advances.
                return null;
            }

            return newVideoEntry;
        }

        private void ProcessOriginalTrack(ITrack track)
        {
            _excludes.Clear();

            var originalTitleLower = (track.ArtistName + " " + track.TrackName).ToLower(CultureInfo.InvariantCulture);

            // Years such as "1999" in "artist track" are collected so the same set applies to the
            // original title and to every candidate title.
            foreach (Match match in _titleYear.Matches(originalTitleLower))
            {
                _excludes.Add(match.Value);
            }

            _originalTitleLowerProcessed = YoutubeTitleProcessor.ProcessTitle(originalTitleLower, _excludes);
        }

        protected override void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries) 
        {
            // The count covers both lists because the same comparer instance sorts the suitable
            // and the unsuitable entries.
            var comparer = new YoutubeVideoEntryComparer(youtubeVideoEntries.Count + _notSuitableRecords.Count);
            youtubeVideoEntries.Sort(comparer);

            // The base GetEntries sets _resultEntriesCount before parsing, so here it limits page
            // downloads to the suitable entries that can survive the base class's final cut.
            var fetchResultsLength = Math.Min(youtubeVideoEntries.Count, _resultEntriesCount);
            for (var i = 0; i < fetchResultsLength; i++)
            {
                string url = YoutubeDomain + youtubeVideoEntries[i].Url + YoutubeLanguagePreferences;
                var youtubeVideoPageInfo = _youtubeVideoPageParser.Parse(url);
                youtubeVideoEntries[i].CanBuyContent = youtubeVideoPageInfo.CanBuyContent;
            }
            
            // Sorted again once CanBuyContent is filled on the leading entries.
            youtubeVideoEntries.Sort(comparer);
            _notSuitableRecords.Sort(comparer);
            // Unsuitable entries go after all suitable ones; for example, 2 suitable entries, 4
            // unsuitable ones and a result count of 3 yield both suitable entries plus the best
            // unsuitable one.
            youtubeVideoEntries.AddRange(_notSuitableRecords);
        }
    }
}
