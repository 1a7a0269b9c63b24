/*
 * Fetches autocomplete phrases for the current Query from a web suggestion endpoint. It turns each
 * phrase shaped "artist - track" into a Suggestion and adds it to the shared Suggestions
 * collection. DoWork runs on the base task's worker thread. It clears the collection on the GUI
 * thread, downloads and parses the JSON, and checks for cancellation before each entry. Each
 * Suggestion that GetSuggestion returns is added on the GUI thread, in response order.
 */
using System;
using System.Globalization;
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using static VALMEBEX.Miscellaneous.Tools.WebHelper;
using VALMEBEX.Player.Logic.Suggestions.Base;
using VALMEBEX.Player.Logic.Threading;
using SharpJSON;

namespace VALMEBEX.Player.Logic.Suggestions.Youtube
{
    public class YoutubeSuggestor : FilterableSuggestor
    {
        /// <summary>
        /// {0} takes the escaped query, and a literal " - " separator follows it inside the q
        /// parameter.
        /// </summary>
        private const string QueryUriTemplate = @"http://suggestqueries.google.com/complete/search?ds=yt&client=youtube&hjson=t&cp=1&q={0} - &alt=json";

        protected override void DoWork(CancellationToken cancellationToken)
        {
            // The clear is a blocking GUI-thread call made before the argument checks, so the old
            // list is emptied even when the checks below then throw.
            GuiThreadDispatcher.Instance.InvokeGuiThreadAction(Suggestions.Clear);

            // Both values are read once, so the lambdas below add to the same collection instance
            // for the whole run.
            var query = Query;
            var suggestionsCollection = Suggestions;
            if (String.IsNullOrEmpty(query))
            {
                throw new InvalidOperationException(@"Query should be non-empty string");
            }

            if (Suggestions == null)
            {
                throw new InvalidOperationException(@"Suggestions should be valid allocated collection");
            }

            // Hyphens in the user text become spaces so that they cannot mix with the appended " -
            // " separator; for example "a-ha take" is sent as "a ha take".
            var queryUri = String.Format(QueryUriTemplate, Uri.EscapeDataString(query.Replace('-', ' ')));
            var webContext = new WebContext { Cancellation = cancellationToken, UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64) AppleWebKit/537.31 (KHTML, like Gecko) Chrome/26.0.1410.43 Safari/537.31" };
            var suggestionsResponse = new JSONArray(WebHelper.GetAllWebContentAsText(queryUri, webContext));
            // Element 1 of the response array holds the entries; each entry is itself an array
            // whose element 0 is the phrase text.
            var suggestionsItems = suggestionsResponse.GetJSONArray(1);

            for (var i = 0; i < suggestionsItems.Length; ++i)
            {
                // Throws OperationCanceledException between entries, which the base task reports
                // as Cancelled rather than as an error.
                cancellationToken.ThrowIfCancellationRequested();
                var suggestionJsonArray = suggestionsItems.GetJSONArray(i);
                var suggestionText = suggestionJsonArray.GetStringDefault(0);

                var suggestion = GetSuggestion(suggestionText);
                if (suggestion != null)
                {
                    GuiThreadDispatcher.Instance.InvokeGuiThreadAction(
                        () => suggestionsCollection.Add(suggestion));
                }
            }
        }

        /// <summary>
        /// Returns null unless the text splits on " - " into exactly two parts; "queen - bohemian
        /// rhapsody" yields Artist "Queen" and Track "Bohemian Rhapsody", while "a - b - c" gives
        /// three parts and is dropped.
        /// </summary>
        private Suggestion GetSuggestion(string suggestionText)
        {
            var parts = suggestionText.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return null;
            }

            var artist = parts[0].Trim();
            artist = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(artist);
            var track = parts[1].Trim();

            track = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(track);
            // Filtering runs after title-casing and can leave the track empty, which the check
            // below rejects.
            track = FilterTrackName(track);

            if (String.IsNullOrEmpty(artist) || String.IsNullOrEmpty(track))
            {
                return null;
            }

            return new Suggestion { Artist = artist, Album = String.Empty, Track = track };
        }
    }
}
