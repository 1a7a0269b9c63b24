/*
 * Turns the current query into suggestions from the Last.fm search API. DoWork first clears the
 * shared collection, then asks for up to 3 matching artists and 15 matching tracks, and adds each
 * match as a Suggestion on the GUI thread. GetResponseFromWeb builds each request and pulls the
 * array of matches out of the JSON reply. GetSuggestion reads either an artist alone or a track
 * with its artist from one match, trimming edition notes from the track name. The token given to
 * DoWork is kept in a field so the web requests it triggers can be cancelled.
 */
using System;
using System.Collections;
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Search;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Logic.Threading;
using SharpJSON;

namespace VALMEBEX.Player.Logic.Suggestions.LastFm
{
    public class LastFmSuggestor : FilterableSuggestor
    {
        private IRequestGenerator _requestGenerator;
        /// <summary>
        /// Set at the start of each DoWork so GetResponseFromWeb can hand it to the web context
        /// without a parameter.
        /// </summary>
        private CancellationToken _cancellationToken;

        public LastFmSuggestor(IRequestGenerator requestGenerator)
        {
            _requestGenerator = requestGenerator;
        }

        protected override void DoWork(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;

            // The collection is cleared before the checks below, so a run that throws on an empty
            // query still leaves it empty.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(Suggestions.Clear);

            // The lambda on the add step captures this collection, not the Suggestions property,
            // so every add goes to the collection present when the run began.
            var query = Query;
            var suggestionsCollection = Suggestions;

            if (string.IsNullOrEmpty(query))
            {
                throw new InvalidOperationException("Query should be non-empty string");
            }

            if (Suggestions == null)
            {
                throw new InvalidOperationException("Suggestions should be valid allocated collection");
            }

            // Artist matches are placed first and track matches after them, so the collection
            // lists up to 3 artists ahead of up to 15 tracks.
            ArrayList suggestions = GetResponseFromWeb(new LastFmQuery(LastFmMethod.artist, query, 3)).ToArray();
            var tracks = GetResponseFromWeb(new LastFmQuery(LastFmMethod.track, query, 15)).ToArray();
            suggestions.AddRange(tracks);

            for (int i = 0; i < suggestions.Count; i++)
            {
                // Cancellation is checked between items; a cancelled run keeps the suggestions
                // already added.
                cancellationToken.ThrowIfCancellationRequested();

                // A match that fails to read or convert is skipped, and the rest are still
                // processed.
                try
                {
                    Suggestion suggestion = GetSuggestion((JSONObject)suggestions[i]);
                    GuiThreadDispatcher.Instance.InvokeGuiThreadAction(() =>
                    {
                        suggestionsCollection.Add(suggestion);
                    });
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        private JSONArray GetResponseFromWeb(LastFmQuery query)
        {
            string method = query.Method.ToString();
            // For a track query "abc" with limit 15 this yields
            // "method=track.search&track=abc&limit=15"; the query text is URL-escaped so spaces
            // and ampersands cannot break the parameters.
            string queryPart = string.Format("method={0}.search&{0}={1}&limit={2}", method, Uri.EscapeDataString(query.Query), query.ResultsLimit);
            string queryString = _requestGenerator.GenerateRequest(queryPart);

            var context = new WebHelper.WebContext
                          {
                              Cancellation = _cancellationToken,
                              UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.43 Safari/537.31"
                          };

            string suggestionsString = WebHelper.GetAllWebContentAsText(queryString, context);

            // The matches sit under results, then "<method>matches", then "<method>", e.g.
            // results.trackmatches.track for a track search.
            return new JSONObject(suggestionsString).GetJSONObject("results").GetJSONObject(string.Format("{0}matches", method)).GetJSONArray(method);
        }

        private Suggestion GetSuggestion(JSONObject suggestionJson)
        {
            string artist = suggestionJson.GetStringDefault("artist", String.Empty);
            string track = suggestionJson.GetStringDefault("name", String.Empty);
            // Edition notes are stripped, e.g. "Intro (Bonus Track)" becomes "Intro".
            track = FilterableSuggestor.FilterTrackName(track);

            // an artist.search match has only its own "name"
            if (suggestionJson.GetStringDefault("artist", null) == null)
            {
                artist = suggestionJson.GetStringDefault("name", String.Empty);
                track = String.Empty;
            }

            // A match left with neither an artist nor a track name yields null.
            if (artist.Length == 0 && track.Length == 0)
            {
                return null;
            }

            return new Suggestion
                   {
                       Artist = artist,
                       Track = track
                   };
        }
    }
}
