/*
 * Fills a YoutubeUrlTrack's duration, artist and track name from its video id. Execute gets the
 * video's player response from the video-info parameters, or from the watch page when that request
 * fails, and takes the title and length from it. TuneTrack then searches Last.fm with a cleaned
 * title and adopts the closest artist and track name. If nothing qualifies or anything throws, the
 * raw title becomes the track name with no artist, and Track must be set before Execute.
 */
using System;
using System.Globalization;
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.AudioExtractor.Youtube;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.Logic.Threading.AsyncTasks;
using VALMEBEX.Player.YoutubeContentSearcher.Tools;
using SharpJSON;
using SimMetricsApi;
using SimMetricsMetricUtilities;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public class YoutubeUrlTrackInfoLastFmProvider : IYoutubeUrlTrackInfoProvider
	{
		private const string LastFmApiUrlTemplate = "http://ws.audioscrobbler.com/2.0/" +
			"?method=track.search&format=json&api_key={0}&track={1}";

		/// <summary>
		/// Last.fm candidates need at least this Smith-Waterman similarity to be adopted.
		/// </summary>
		private const double SimilarityThreshold = 0.98;
		private static readonly AbstractStringMetric StringMetric = new SmithWaterman();

		public YoutubeUrlTrack Track { get; set; }

		public void Execute(CancellationToken cancellationToken)
		{
			var webContext = new WebHelper.WebContext { Cancellation = cancellationToken };
			var rssParser = new YoutubeVideoInfoRssParser(webContext);

			var playerContentGetter = new YoutubePlayerContentGetter(new RestrictedVideoChecker());
			var videoPageAbsoluteUrl = "https://www.youtube.com/watch?v=" + Track.VideoId;
			var videoPageContent = WebHelper.GetAllWebContentAsText(videoPageAbsoluteUrl, webContext);

			var rssParams = rssParser.GetRssParameters(Track.VideoId);
			string playerResponse;
			// Null means the video-info request failed, so the page content is used instead;
			// parameters without player_response throw.
			if (rssParams != null)
			{
				if (!rssParams.TryGetValue("player_response", out playerResponse))
				{
					throw new ApplicationException("Invalid youtube rss");
				}
			}
			else
			{
				playerResponse = playerContentGetter.GetContent(videoPageContent, Track.VideoId).ToString();
			}

			var playerResponseJson = new JSONObject(playerResponse);
			var title = playerResponseJson.GetJSONObject("videoDetails").GetString("title");
			// Plus signs become spaces before the title is cleaned and matched.
			title = title.Replace('+', ' ');

			var durationSeconds = playerResponseJson.GetJSONObject("videoDetails").GetInt("lengthSeconds");
			// lengthSeconds is a whole number, so the duration has no fractional part.
			Track.Duration = new TimeSpan(0, 0, durationSeconds);

			Track.AlbumName = null;
			try
			{
				TuneTrack(Track, title, cancellationToken);
			}
			catch (Exception)
			{
				SetDefaultMetadata(Track, title);
			}
		}

		private void TuneTrack(YoutubeUrlTrack track, string title, CancellationToken cancellationToken)
		{
			var cleanedTitle = YoutubeTitleProcessor.ProcessTitle(title);
			var lastFmApiUrl = string.Format(
				LastFmApiUrlTemplate, LastFmApiKeyStorage.GetKey(), Uri.EscapeDataString(cleanedTitle));

			var webContext = new WebHelper.WebContext { Cancellation = cancellationToken };
			var response = new JSONObject(WebHelper.GetAllWebContentAsText(lastFmApiUrl, webContext));
			var tracks = response.GetJSONObject("results").
				GetJSONObject("trackmatches").GetJSONArray("track");

			double maxStringSimilarity = -1;
			string maxTrack = null;
			string maxArtist = null;
			// Both sides are compared lower-cased with the invariant culture, and each candidate
			// is written as artist, a space, then track name.
			var searchResultCompareString = cleanedTitle.ToLower(CultureInfo.InvariantCulture);
			for (var i = 0; i < tracks.Length; i++)
			{
				cancellationToken.ThrowIfCancellationRequested();

				var curModel = tracks.GetJSONObject(i);
				var curTrackName = curModel.GetString("name");
				var curArtistName = curModel.GetString("artist");
				var curSearchResultCompareString =
					(curArtistName + " " + curTrackName).ToLower(CultureInfo.InvariantCulture);

				var curValue = StringMetric.GetSimilarity(curSearchResultCompareString, searchResultCompareString);
				if (curValue < SimilarityThreshold)
					continue;

				// Only a strictly higher score replaces the best one, so the earliest of equal
				// candidates wins, and a perfect 1.0 ends the scan.
				if (curValue <= maxStringSimilarity)
					continue;

				maxStringSimilarity = curValue;
				maxTrack = curTrackName;
				maxArtist = curArtistName;

				if (curValue >= 1.0)
					break;
			}

			// maxStringSimilarity starts at -1 and only rises to values of at least 0.98, so a
			// positive value means some candidate qualified.
			if (maxStringSimilarity > 0)
			{
				track.ArtistName = maxArtist;
				track.TrackName = maxTrack;
				return;
			}

			SetDefaultMetadata(track, title);
		}

		private void SetDefaultMetadata(YoutubeUrlTrack track, string title)
		{
			track.ArtistName = null;
			track.TrackName = title;
		}
	}
}
