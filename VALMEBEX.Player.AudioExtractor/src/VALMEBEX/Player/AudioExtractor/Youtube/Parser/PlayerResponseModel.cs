using System.Collections.Generic;
using Newtonsoft.Json;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Parser
{
    internal class PlayerResponseModel
    {
        [JsonProperty("videoDetails")]
        public VideoDetailsModel VideoDetails { get; set; }

        [JsonProperty("streamingData")]
        public StreamingDataModel StreamingData { get; set; }

        internal class VideoDetailsModel
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("lengthSeconds")]
            public long? LengthSeconds { get; set; }

            [JsonProperty("thumbnail")]
            public ThumbnailSectionModel ThumbnailSection { get; set; }
        }

        internal class ThumbnailSectionModel
        {
            [JsonProperty("thumbnails")]
            public List<ThumbnailModel> Thumbnails { get; set; }
        }

        internal class ThumbnailModel
        {
            [JsonProperty("url")]
            public string Url { get; set; }
        }

        internal class StreamingDataModel
        {
            [JsonProperty("expiresInSeconds")]
            public long? ExpiresSeconds { get; set; }
        }
    }
}
