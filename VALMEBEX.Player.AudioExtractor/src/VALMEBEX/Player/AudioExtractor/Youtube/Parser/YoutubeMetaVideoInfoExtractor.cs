/*
 * Builds title, duration, expiry and thumbnail URLs from a query string whose player_response
 * parameter holds JSON. Extract returns a default (duration -1, with no title and no thumbnails)
 * for null input and for JSON, argument-range or URI-format errors. Other exceptions propagate.
 * When player_response is missing, the model is null and every field takes its fallback: duration
 * -1, expiry 0, and null title and thumbnails.
 */
using System;
using System.Linq;
using VALMEBEX.Miscellaneous.Tools;
using Newtonsoft.Json;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    internal class YoutubeMetaVideoInfoExtractor
    {
        private const int DefaultDuration = -1;

        public MetaVideoInfo Extract(string content)
        {
            if (content == null)
            {
                return DefaultMetaVdeoInfo;
            }
            try
            {
                return ExtractMetaVideoInfoFrom(content);
            }
            catch (Exception e) when (e is JsonException || e is ArgumentOutOfRangeException || e is UriFormatException)
            {
                return DefaultMetaVdeoInfo;
            }
        }

        /// <summary>
        /// Builds a new instance on each access, so a caller that changes a returned default does
        /// not affect later results.
        /// </summary>
        private MetaVideoInfo DefaultMetaVdeoInfo => new MetaVideoInfo()
        {
            ThumbnailUrls = null,
            Duration = DefaultDuration,
            Title = null
        };

        private static MetaVideoInfo ExtractMetaVideoInfoFrom(string content)
        {
            var playerResponseModel = ExtractPlayerResponseJsonFrom(content);
            MetaVideoInfo metaVideoInfo = new MetaVideoInfo()
            {
                ThumbnailUrls = ExtractThumbnailFrom(playerResponseModel),
                Duration = playerResponseModel?.VideoDetails?.LengthSeconds ?? DefaultDuration,
                Expires = playerResponseModel?.StreamingData?.ExpiresSeconds ?? 0,
                Title = playerResponseModel?.VideoDetails?.Title
            };
            return metaVideoInfo;
        }

        private static PlayerResponseModel ExtractPlayerResponseJsonFrom(string content)
        {
            // A missing parameter gives null here, and so the fallback values in
            // ExtractMetaVideoInfoFrom.
            var playerResponseJson = HttpUtility.ParseQueryString(content)[@"player_response"];
            if (playerResponseJson == null)
            {
                return null;
            }
            return JsonConvert.DeserializeObject<PlayerResponseModel>(playerResponseJson);
        }

        private static ThumbnailUrls ExtractThumbnailFrom(PlayerResponseModel playerResponse)
        {
            // Takes the first thumbnail that has a URL. The other two sizes are derived from it by
            // name replacement.
            var largetstThumbnailUrl =
                playerResponse?.VideoDetails?.ThumbnailSection?.Thumbnails?.FirstOrDefault(t => t?.Url != null)?.Url;
            if (largetstThumbnailUrl == null)
            {
                return null;
            }
            // Example: .../vi/ID/hqdefault.jpg?sqp=1 becomes .../hqdefault.jpg, from which
            // .../default.jpg and .../mqdefault.jpg are made. A URL without hqdefault gives three
            // equal URIs.
            string withoutGetParameters = RemoveGetParametersFrom(largetstThumbnailUrl);
            return new ThumbnailUrls
            {
                Default = new Uri(withoutGetParameters
                    .Replace(@"hqdefault", @"default")), 
                Mq = new Uri(withoutGetParameters
                    .Replace(@"hqdefault", @"mqdefault")),
                Hq = new Uri(withoutGetParameters)
            };
        }

        /// <summary>
        /// GetLeftPart(Path) keeps the scheme, host and path and drops the query and fragment. A
        /// relative or malformed URL throws UriFormatException, which Extract turns into the
        /// defaults.
        /// </summary>
        private static string RemoveGetParametersFrom(string url)
        {
            return new Uri(url).GetLeftPart(UriPartial.Path);
        }
    }
}
