/*
 * Reduces a player config JSON object to title, last thumbnail URL, duration and the two
 * format-map strings. Parse first converts the args object to a string dictionary, but only when
 * args has at least one format map. It then parses the embedded player_response JSON string for
 * videoDetails. A null config, missing args or maps, or a failure in either step gives null. A
 * missing field inside videoDetails throws instead.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    internal class YtPlayerConfigInfo
    {
        public string Title { get; set; }

        public string Thumbnail { get; set; }

        public TimeSpan VideoDuration { get; set; }

        public string AdaptiveFmtMap { get; set; }

        public string FmtMap { get; set; }
    }

    internal static class YtPlayerConfigParser
    {
        public static YtPlayerConfigInfo Parse(JObject ytPlayerConfig)
        {
            var videoInfoFromYtPlayerConfig = TryGetVideoInfoFromYtPlayerConfig(ytPlayerConfig);
            if (videoInfoFromYtPlayerConfig == null)
            {
                return null;
            }

            var videoDetails = TryGetVideoDetailsFromVideoInfo(videoInfoFromYtPlayerConfig);
            if (videoDetails == null)
            {
                return null;
            }

            // Uses the last thumbnail entry. lengthSeconds is read as text and parsed; for
            // example, "212" gives 00:03:32. Absent format maps become null rather than throwing.
            return new YtPlayerConfigInfo
            {
                Title = videoDetails["title"].ToString(),
                Thumbnail = videoDetails["thumbnail"]["thumbnails"].Last["url"].ToString(),
                VideoDuration = TimeSpan.FromSeconds(long.Parse(videoDetails["lengthSeconds"].ToString())),
                AdaptiveFmtMap = videoInfoFromYtPlayerConfig.TryGetValue("adaptive_fmts", out var adaptiveFmtMap) ? adaptiveFmtMap : null,
                FmtMap = videoInfoFromYtPlayerConfig.TryGetValue("url_encoded_fmt_stream_map", out var fmtMap) ? fmtMap : null
            };
        }

        private static Dictionary<string, string> TryGetVideoInfoFromYtPlayerConfig(JObject ytPlayerConfig)
        {
            if (ytPlayerConfig != null)
            {
                try
                {
                    var args = ytPlayerConfig["args"];
                    if (args != null)
                    {
                        if (args["url_encoded_fmt_stream_map"] != null || args["adaptive_fmts"] != null)
                        {
                            // A conversion failure is caught below and gives null.
                            return args.ToObject<Dictionary<string, string>>();
                        }
                    }
                }
                catch
                {

                }
            }
            return null;
        }
        private static JToken TryGetVideoDetailsFromVideoInfo(Dictionary<string, string> videoInfoFromYtPlayerConfig)
        {
            try
            {
                if (videoInfoFromYtPlayerConfig != null)
                {
                    // player_response is itself a JSON string inside args. A missing key throws
                    // KeyNotFoundException, and unparsable JSON also throws; the catch turns both
                    // into null. A missing videoDetails gives null directly.
                    return JsonConvert
                        .DeserializeObject<JObject>(videoInfoFromYtPlayerConfig["player_response"])["videoDetails"];
                }
            }
            catch
            {

            }
            return null;
        }
    }
}
