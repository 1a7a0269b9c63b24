/*
 * Searches the YouTube results page for a track and turns its HTML into video entries. GetEntries
 * stores the two counts in fields, downloads the page through the infrastructure's network layer
 * and parses it; subclasses hook in for each result through ProcessSearchResult and once over the
 * whole list through ProcessVideoEntries. The list is then cut to resultEntriesCount, and only the
 * first entry gets a direct playback link from IYoutubeParser. A missing or empty results block
 * yields null instead of an array.
 */
using VALMEBEX.Player.Infrastructure.Abstract;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

using HtmlAgilityPack;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;

using ITrack = VALMEBEX.Player.PluginCommons.ITrack;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private const string YoutubeBaseUrl = "https://www.youtube.com/results?search_query=";
        private readonly string YoutubeSearchArguments = "&gl=US&hl=en&search_type=videos&suggested_categories=10&uni=3";

        private readonly IInfrastructure _infrastructure;

        private readonly IYoutubeParser _youtubeParser;

        /// <summary>
        /// Protected so overrides of ProcessVideoEntries can read the current call's counts; every
        /// GetEntries call overwrites them.
        /// </summary>
        protected int _resultEntriesCount;
        protected int _processingEntriesCount;

        public YoutubeVideoEntriesProvider(IInfrastructure infrastructure, IYoutubeParser youtubeParser)
        {
            _infrastructure = infrastructure;
            _youtubeParser = youtubeParser;
        }

        public virtual YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            _resultEntriesCount = resultEntriesCount;
            _processingEntriesCount = processingEntriesCount;

            return ParseSearchResultPage(track, GetSearchResults(track));
        }

        /// <summary>
        /// The base behavior keeps every result; an override that returns null keeps the result out
        /// of the list.
        /// </summary>
        protected virtual YoutubeVideoEntry ProcessSearchResult(ITrack track, int searchResultIndex, String videoPageLink, String title, TimeSpan duration)
        {
            return new YoutubeVideoEntry { Url = videoPageLink, Title = title, Duration = duration, SearchResultIndex = searchResultIndex };
        }

        protected virtual void ProcessVideoEntries(List<YoutubeVideoEntry> youtubeVideoEntries)
        {}

        private String GetSearchResults(ITrack track)
        {
            var url = BuildRequestUrl(track);

            var request = _infrastructure.NetworkInfrastructure.Create(url);

            string result = string.Empty;

            Console.WriteLine("Youtube request on url: " + url + " started");
            
            var stopwatch = Stopwatch.StartNew();
            {
                using (var response = request.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
            }
            stopwatch.Stop();

            Console.WriteLine("Youtube request on url: " + url + " took: " + stopwatch.ElapsedMilliseconds + "ms");

            return result;
        }
        
        private string BuildRequestUrl(ITrack track)
        {
            // Artist and track are escaped separately and joined by a literal " - ", so "AC/DC"
            // and "Back in Black" give "AC%2FDC - Back%20in%20Black".
            return YoutubeBaseUrl + Uri.EscapeDataString(track.ArtistName) + " - " + Uri.EscapeDataString(track.TrackName) + YoutubeSearchArguments;
        }

        private YoutubeVideoEntry[] ParseSearchResultPage(ITrack track, String searchResultPageContent)
        {
            var youtubeVideoEntries = new List<YoutubeVideoEntry>();

            var searchResultPage = new HtmlDocument();
            searchResultPage.Load(new StringReader(searchResultPageContent));

            // Only the element with id "results" is searched, so links elsewhere on the page are
            // ignored.
            var searchResultsDiv = searchResultPage.GetElementbyId("results");
            if (searchResultsDiv == null)
            {
                return null;
            }

            searchResultPageContent = searchResultsDiv.InnerHtml;

            if (String.IsNullOrEmpty(searchResultPageContent))
            {
                return null;
            }

            // Group 1 is an href beginning with /watch, group 2 is the first digits:digits time
            // after it, and group 3 is the title attribute of a following anchor; lazy quantifiers
            // keep each match to the nearest such pieces.
            var matches = Regex.Matches(searchResultPageContent, @"((?<=href="")/watch[^""]*)[\w\W]*?(\d+:\d+)[\w\W]*?<a.*?((?<=title="")[^""]*)", RegexOptions.Singleline);

            var processingCounter = 0;

            foreach (Match match in matches)
            {
                string title = match.Groups[3].ToString();
                // A link that was already taken is skipped without advancing processingCounter, so
                // repeated links do not use up the processing budget.
                if (youtubeVideoEntries.Any(x => x.Url == match.Groups[1].ToString()))
                {
                    continue;
                }

                TimeSpan duration;
                // The return value is ignored, so on failure duration stays TimeSpan.Zero; "3:45"
                // parses to 3 min 45 s.
                TimeSpan.TryParseExact(match.Groups[2].ToString(), "m\\:ss", CultureInfo.InvariantCulture, out duration);

                var videoPageLink = match.Groups[1].ToString();
                if (String.IsNullOrEmpty(videoPageLink))
                {
                    continue;
                }

                var videoEntryTitleDoc = new HtmlDocument();
                videoEntryTitleDoc.Load(new StringReader(title));
                // Entities are decoded twice, so doubly encoded text such as "&amp;amp;" ends up
                // as "&".
                var videoEntryTitle = HtmlEntity.DeEntitize(HtmlEntity.DeEntitize(title));

                var searchResult = ProcessSearchResult(track, processingCounter, videoPageLink, videoEntryTitle, duration);
                // The counter advances even when ProcessSearchResult returns null, so rejected
                // results count toward _processingEntriesCount.
                processingCounter++;

                if (searchResult != null)
                {
                    youtubeVideoEntries.Add(searchResult);
                }
                
                // The check runs after the increment, so a count of 5 stops after five processed
                // results, while 0 or a negative count never matches and every match is processed.
                if (processingCounter == _processingEntriesCount)
                {
                    break;
                }
            }

            // Runs before the cut so overrides can reorder or append entries that the cut then
            // trims.
            ProcessVideoEntries(youtubeVideoEntries);

            var result = CutVideoEntriesList(youtubeVideoEntries, _resultEntriesCount);
            if (result.Length > 0)
            {
                SetPlaybackUrl(result[0]);
            }

            return result;
        }

        protected virtual void SetPlaybackUrl(YoutubeVideoEntry youtubeVideoEntry)
        {
            DirectLinkContentType contentType;
            var contentDirectLink = _youtubeParser.GetContentDirectLink(youtubeVideoEntry.Url, out contentType);

            youtubeVideoEntry.PlaybackUrl = contentDirectLink;
            youtubeVideoEntry.PlaybackUrlContentType = contentType;
        }

        private YoutubeVideoEntry[] CutVideoEntriesList(List<YoutubeVideoEntry> youtubeVideoEntries, int resultEntriesCount)
        {
            // Keeps the first resultEntriesCount entries, so 7 entries and a count of 5 give 5;
            // when there are fewer entries, all of them are kept.
            var resultListLength = Math.Min(youtubeVideoEntries.Count, resultEntriesCount);

            var entries = new YoutubeVideoEntry[resultListLength];
            for (var i = 0; i < resultListLength; i++)
            {
                entries[i] = youtubeVideoEntries[i];
            }

            return entries;
        }
    }
}
