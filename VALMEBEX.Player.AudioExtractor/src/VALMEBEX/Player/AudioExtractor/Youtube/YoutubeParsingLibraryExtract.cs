/*
 * Plain data holders for the outcome of a YouTube extraction, with no logic of their own: a Result
 * bundles video info, an Error and DecipherInfo, and each can be set on its own.
 */
using System;
using System.Net.Http;
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;
using Jint;
using Newtonsoft.Json.Linq;

namespace VALMEBEX.Player.AudioExtractor.Youtube
{
    public static class YoutubeParsingLibraryExtract
    {
        public class Result
        {
            public SingleVideoInfo SingleVideoInfo { get; set; }

            public Error Error { get; set; }

            public DecipherInfo DecipherInfo { get; set; }
        }

        public class Error
        {
            public string Message { get; set; }

            /// <summary>
            /// This is nullable, so "no code" stays null and is not confused with zero.
            /// </summary>
            public uint? Code { get; set; }

            public YoutubeIssueTypes Type { get; set; }

            public string Url { get; set; }

            public string PageContent { get; set; }

            /// <summary>
            /// Raw text is kept as plain strings, with nothing parsed here.
            /// </summary>
            public string BaseJs { get; set; }
        }

        public class DecipherInfo
        {
            public string Timestamp { get; set; }

            // The code which should be run throgh jsdechipher. And then you have to take it's string result.
            public string JsCode { get; set; }
        }
    }
}
