/*
 * Turns a track into candidate videos by querying IYoutubeApiRequester with "artist - track" and
 * parsing the returned feed text. Each <entry> block is cut out with a regex, and its title, video
 * path and duration are extracted with YoutubeRegexes patterns. Entries without a path or duration
 * are dropped, while any block where a pattern fails to match throws and ends the whole call.
 */
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using VALMEBEX.Player.PluginCommons;
    using VALMEBEX.Player.YoutubeContentSearcher.Entries;

    public class YoutubeApiVideoEntriesProvider : IYoutubeVideoEntriesProvider
    {
        private readonly IYoutubeApiRequester _requester;

        public YoutubeApiVideoEntriesProvider(IYoutubeApiRequester requester)
        {
            _requester = requester;
        }

        public YoutubeVideoEntry[] GetEntries(ITrack track, int resultEntriesCount, int processingEntriesCount)
        {
            var youtubeVideoEntries = new List<YoutubeVideoEntry>();

            // For example, artist "Band" and track "Song" give the query "Band - Song";
            // YoutubeApiRequester does the escaping.
            var artistTitleLine = track.ArtistName + " - " + track.TrackName;
            var responseContent = _requester.GetSearchResult(artistTitleLine);

            // Singleline lets the dot cross newlines, and the lazy .+? stops at the first closing
            // tag, so each match covers one entry; group 1 is the text between "<entry" and
            // "</entry>".
            var matches = Regex.Matches(responseContent, @"<entry(.+?)</entry>", RegexOptions.Singleline);
            if (matches.Count == 0)
            {
                throw new Exception("YoutubeApiVideoEntriesProvider: no results found");
            }

            foreach (Match match in matches)
            {
                var videoEntry = GetVideoInfoFromEntry(match.Groups[1].ToString());

                // A zero duration here means either GetDurationFromTimeSpanString could not read
                // the seconds value or the feed reported 0.
                if (videoEntry.Title == null || string.IsNullOrEmpty(videoEntry.Url) || videoEntry.Duration == TimeSpan.Zero)
                {
                    continue;
                }

                youtubeVideoEntries.Add(videoEntry);
            }
            
            return youtubeVideoEntries.ToArray();
        }

        /// <summary>
        /// Parses string for title, duration, url
        /// And passes to YoutubeVideoEntry
        /// </summary>
        /// <param name="entryString"></param>
        /// <returns></returns>
        private YoutubeVideoEntry GetVideoInfoFromEntry(string entryString)
        {
            var title = TitleFromStr(entryString, YoutubeRegexes.MainParse.Title);
            var url = UrlFromStr(entryString, YoutubeRegexes.MainParse.Url);
            var duration = DurationFromStr(entryString, YoutubeRegexes.MainParse.Duration);

            return new YoutubeVideoEntry
            {
                Title = title,
                Duration = duration,
                Url = url
            };
        }
        
        /// <summary>
        /// Something like this url https://www.youtube.com/watch?v=5xAwR5apBMA
        /// <br>And this returns /watch?v=5xAwR5apBMA</br>
        /// </summary>
        /// <param name="source"></param>
        /// <param name="urlMatch"></param>
        /// <returns></returns>
        public string UrlFromStr(string source, Regex urlMatch)
        {
            var match = urlMatch.Match(source);
            if (match.Success)
            {
                // Group 1 is used as the video id, so the result is a site-relative path that the
                // sorted provider later prefixes with the domain.
                return "/watch?v=" + match.Groups[1].ToString();
            }
            throw new Exception("UrlFromStr Parsing failed");
        }

        public string TitleFromStr(string source, Regex titleMatch)
        {
            var match = titleMatch.Match(source);
            if (match.Success)
            {
                return UnescapeTitle(match.Groups[1].ToString());
            }
                
            throw new Exception("TitleFromStr Parsing failed");
        }

        private static string UnescapeTitle(string title)
        {
            try
            {
                // '+' becomes a space before percent-decoding, and then HTML entities are decoded:
                // "Rock+%26amp%3B+Roll" becomes "Rock &amp; Roll" and then "Rock & Roll".
                title = Uri.UnescapeDataString(title.Replace('+', ' '));
                return WebUtility.HtmlDecode(title);
            }
            catch (Exception)
            {
            }

            // This is reached only when decoding throws; the empty title is not null, so
            // GetEntries keeps such an entry.
            return string.Empty;
        }

        public TimeSpan DurationFromStr(string source, Regex durationMatch)
        {
            var match = durationMatch.Match(source);
            if (match.Success)
            {
                return GetDurationFromTimeSpanString(match.Groups[1].Value);
            }

            throw new Exception("DurationFromStr Parsing failed");
        }

        /// <summary>
        /// Taking the raw form of time and turning it into a TimeSpan Object
        /// </summary>
        /// <param name="duration"></param>
        /// <returns></returns>
        private TimeSpan GetDurationFromTimeSpanString(string duration)
        {
            try
            {
                // The captured value must be a whole number of seconds: "245" gives 4 min 5 s,
                // while "245.5" or an empty string fails to parse.
                return TimeSpan.FromSeconds(Int32.Parse(duration));
            }
            catch (Exception)
            {
            }

            // A zero result makes GetEntries skip the entry instead of failing.
            return TimeSpan.Zero;
        }
    }
}
