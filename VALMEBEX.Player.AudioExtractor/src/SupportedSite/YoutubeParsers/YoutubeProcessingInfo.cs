/*
 * Summarizes the outcome of processing one URL, holding either a chain of YoutubeVideo parsing
 * states or just an execution path with an explicit result. The success, cookie and Gcr flags are
 * derived from these on each access. IsSuccess prefers the explicit result and otherwise trusts
 * the last parsing state.
 */
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;

namespace SupportedSite.YoutubeParsers
{
    public class YoutubeProcessingInfo
    {
        #region Fields

        readonly string _url;
        readonly IEnumerable<YoutubeVideo> _parsingStates;
        readonly bool _probbingResult;
        readonly bool? _explicitExtractingResultSuccess;

        #endregion

        #region Properties

        public string Url => _url;

        public IEnumerable<YoutubeVideo> ParsingStates => _parsingStates;

        /// <summary>
        /// Recomputed on each access; null when Url does not match YoutubeRegexes.Is.SingleVideo.
        /// </summary>
        public string VideoId => ExtractVideoId(Url);

        public bool IsGcr => ParsingStates.Any(s => s.IsGcr);

        /// <summary>
        /// Example: with no explicit result and states [fail, ok], this is true because only the
        /// last state counts; no states gives false.
        /// </summary>
        public bool IsSuccess => _explicitExtractingResultSuccess ?? (ParsingStates?.LastOrDefault()?.IsSuccessfullyExtracted ?? false);

        public string ExtractingResult => IsSuccess ? "Success" : "Fail";

        public bool IsAuthorizationYoutubeCookieUsed => ParsingStates.Any(s => s.IsAuthorizationYoutubeCookieUsed);

        public IEnumerable<string> ExecutionPath { get; } = Enumerable.Empty<string>();

        #endregion  

        #region Constructors

        public YoutubeProcessingInfo(string url, IEnumerable<string> executionPath, bool probbingResult, bool? explicitExtractingResultSuccess = default)
        {
            _url = url;
            ExecutionPath = executionPath;
            _probbingResult = probbingResult;
            _explicitExtractingResultSuccess = explicitExtractingResultSuccess;
            // This form carries no parsing states, so the flags over ParsingStates are false and
            // IsSuccess depends only on the explicit result.
            _parsingStates = Enumerable.Empty<YoutubeVideo>();
        }

        public YoutubeProcessingInfo(string url, IEnumerable<YoutubeVideo> parsingStates, bool probbingResult)
        {
            _url = url;
            // Null states are replaced by an empty sequence so the Any-based properties never see
            // null; ExecutionPath stays empty in this form.
            _parsingStates = parsingStates ?? Enumerable.Empty<YoutubeVideo>();
            _probbingResult = probbingResult;
        } 

        #endregion

        #region Methods 

        string ExtractVideoId(string url)
        {
            var isSingleVideoUrlMatch = YoutubeRegexes.Is.SingleVideo.Match(url);
            // Returns capture group 1 of a successful match.
            return !isSingleVideoUrlMatch.Success ? null : YoutubeRegexes.Is.SingleVideo.Match(url).Groups[1].Value;
        }

        #endregion
    }

    public class AudioTrackInfoYoutubeTrackEntity
    {
        public string DisplayName { get; set; }

        public bool AudioIsDefault { get; set; }
    }
}
