/*
 * Checks the YouTube audio extractor against served pages and media: resolving a watch page to a
 * direct stream link with its content type, reporting an unknown video, parsing streams from page
 * text handed in, and extracting the sound of a remote MP4 into an M4A. AssertServesMp4 checks a
 * link by fetching its first eight bytes, and Probe reads ffprobe's csv output, so files are
 * compared entry by entry. The tests share only constants, and each one builds its own parser or
 * download context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.AudioExtractor.Youtube;
using VALMEBEX.Player.AudioExtractor.Youtube.Parser;
using VALMEBEX.Player.YoutubeContentSearcher;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using Xunit;

namespace VALMEBEX.Tests
{
    /// <summary>
    /// Tests in one xUnit collection don't run in parallel with one another, so these tests never
    /// overlap the other classes of the services collection.
    /// </summary>
    [Collection("services")]
    public class AudioExtractorTests
    {
        // A video of no catalog track: its streams serve tone.mp4.
        private const string VideoId = "c4tP1an0x7Z";
        private const string AgeRestrictedVideoId = "nLkLiv3Hall";
        private const string UnknownVideoId = "n0SuchV1deo";
        /// <summary>
        /// Each resolved link must start with this prefix; the parsing test also builds its stream
        /// URLs from it, adding the itag.
        /// </summary>
        private const string StreamUrl = "https://rr1---sn-vgqsknlz.googlevideo.com/videoplayback?";

        private static string SourceMp4 => Path.Combine(ServicesFixture.RootDirectory, "stubs", "services", "media", "tone.mp4");

        [Fact]
        public void ResolvesAWatchPageToItsStreamWithTheSignatureDeciphered()
        {
            // As the search context makes it: a decipher without JS code of its own and a web context.
            var parser = new YoutubeDirectLinkParser(new UltimateDecipher(), new WebHelper.WebContext());
            // The video is given here as a relative watch path and below as a bare id, so the
            // parser must resolve both forms.
            var link = parser.GetContentDirectLink("/watch?v=" + VideoId, out var contentType);
            Assert.Equal(DirectLinkContentType.VideoAndAudio, contentType);
            Assert.StartsWith(StreamUrl, link);
            // With audio-only content not yet allowed, the chosen stream must be itag 18, reported
            // as VideoAndAudio.
            Assert.Contains("&itag=18&", link);
            AssertServesMp4(link);

            // Allowing audio-only content must switch the choice to the itag 140 stream and the
            // reported type to AudioOnly.
            parser.IsAudioOnlyContentAllowed = true;
            link = parser.GetContentDirectLink(VideoId, out contentType);
            Assert.Equal(DirectLinkContentType.AudioOnly, contentType);
            Assert.Contains("&itag=140&", link);
            AssertServesMp4(link);

            // Behind the age gate the streams come from the embed page; no decipher given, as by the downloaders.
            link = new YoutubeDirectLinkParser(null).GetContentDirectLink("/watch?v=" + AgeRestrictedVideoId);
            Assert.StartsWith(StreamUrl, link);
            AssertServesMp4(link);
        }

        [Fact]
        public void ReportsAnUnknownVideoAndGivesNoLink()
        {
            var issues = new List<YoutubeIssueTypes>();
            var parser = new UltimateYoutubeParser(new WebHelper.WebContext());
            // Issues are collected in the order they are raised, so the test can check that the
            // missing get_video_info answer was reported at some point and that an empty stream
            // map came last.
            parser.IssueOccured += (url, type) => issues.Add(type);

            var info = (SingleVideoInfo)parser.Parse(new PageData { Url = "https://www.youtube.com/watch?v=" + UnknownVideoId });

            Assert.Empty(info.VideoLinkInfos);
            Assert.Contains(YoutubeIssueTypes.GetVideoInfoFileNotFound, issues);
            Assert.Equal(YoutubeIssueTypes.FmtMapIsEmpty, issues.Last());
            // For the same video the direct-link parser gives null and sets the content type to
            // Unknown.
            Assert.Null(new YoutubeDirectLinkParser(null).GetContentDirectLink("/watch?v=" + UnknownVideoId, out var contentType));
            Assert.Equal(DirectLinkContentType.Unknown, contentType);
        }

        [Fact]
        public void ParsesTheStreamsOfAGivenWatchPage()
        {
            // No get_video_info answer for an unknown video: the streams come from the page alone.
            var parser = new UltimateYoutubeParser(new WebHelper.WebContext());
            var url = "https://www.youtube.com/watch?v=" + UnknownVideoId;

            // A 3gp stream is left out and a stream listed twice is given once.
            var formats = new[] { 17, 18, 18 }.Select(itag => new { itag, mimeType = itag == 17 ? "video/3gpp" : "video/mp4", bitrate = 80000, url = StreamUrl + "itag=" + itag });
            // The player response is handed in as a script assignment ended by a semicolon, with
            // status OK and only the formats list as streaming data; from itags 17, 18 and 18 only
            // { 18 } may remain.
            var info = (SingleVideoInfo)parser.Parse(new PageData { Url = url, Data = "var ytInitialPlayerResponse = "
                + JsonConvert.SerializeObject(new { responseContext = new { }, playabilityStatus = new { status = "OK" }, streamingData = new { formats } }) + ";" });
            Assert.Equal(new[] { 18 }, info.VideoLinkInfos.Select(q => q.m_qualityID));

            // A legacy player config with one stream map of the two.
            var videoDetails = new { title = "Old player", lengthSeconds = "3", thumbnail = new { thumbnails = new[] { new { url = "https://i.ytimg.com/vi/x/default.jpg" } } } };
            // The stream map is URL-encoded form data whose url value is escaped once more, and
            // player_response is a JSON string nested inside args that carries only videoDetails.
            var args = new { url_encoded_fmt_stream_map = "itag=18&type=video%2Fmp4&url=" + Uri.EscapeDataString(StreamUrl + "itag=18"), player_response = JsonConvert.SerializeObject(new { videoDetails }) };
            info = (SingleVideoInfo)parser.Parse(new PageData { Url = url, Data = "ytplayer.config = " + JsonConvert.SerializeObject(new { args }) + ";" });
            Assert.Equal("Old player", info.m_title);
            // lengthSeconds arrives as the string "3" and must come out as the number 3.
            Assert.Equal(3, info.m_duration);
        }

        [Fact]
        public void ExtractsTheSoundOfARemoteMp4IntoAnM4a()
        {
            // The download context's extractor when it is given no other: the header through the
            // source stream provider, the sound through the chunks downloader.
            var context = YoutubeContentDownloadContext.Create(new UltimateDecipher(), null, null, false);
            var m4a = context.TrackProvider.ObtainTrack(new YoutubeVideoEntry { Url = "/watch?v=" + VideoId }).TrackPath;

            // Probe prints one line per stream, so the single value "audio" means the M4A holds
            // exactly one stream, and it is audio.
            Assert.Equal("audio", Probe(m4a, "-show_entries stream=codec_type"));
            Assert.Equal(Probe(SourceMp4, "-select_streams a -show_entries stream=codec_name,duration,nb_frames"),
                Probe(m4a, "-show_entries stream=codec_name,duration,nb_frames"));
            // Equal timestamps, durations, sizes and MD5 hashes for every packet show that the
            // audio data was copied unchanged from the source rather than re-encoded.
            Assert.Equal(Probe(SourceMp4, "-select_streams a -show_entries packet=pts,duration,size,data_hash -show_data_hash md5"),
                Probe(m4a, "-show_entries packet=pts,duration,size,data_hash -show_data_hash md5"));
            File.Delete(m4a);
        }

        private static void AssertServesMp4(string link)
        {
            var buffer = new byte[8];
            // The range 0 to 7 asks for the first eight bytes only; an MP4 starts with a box whose
            // type, in bytes 4 to 7, is ftyp.
            WebHelper.GetWebContentAsBytes(link, buffer, 0, 8, new WebHelper.WebContext { RangeFrom = 0, RangeTo = 7 });
            Assert.Equal("ftyp", Encoding.ASCII.GetString(buffer, 4, 4));
        }

        internal static string Probe(string file, string arguments)
        {
            var start = new ProcessStartInfo("ffprobe", "-v error -of csv=p=0 " + arguments + " \"" + file + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                // Output is read to its end before WaitForExit so that a full pipe can't stall
                // ffprobe; Trim drops the final newline.
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
