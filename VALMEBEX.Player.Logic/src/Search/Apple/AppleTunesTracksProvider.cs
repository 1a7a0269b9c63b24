/*
 * Turns a text query, or an artist and album, into a stream of tracks gathered from the store
 * search service in several countries. Initialize builds request URLs per country and starts a
 * background task that downloads them one after another, signalling each request's event once its
 * text is stored. GetNextTrack runs on the caller's thread and walks the requests in the same
 * order, waiting for each download. It finds the results array by plain string search and cuts out
 * one JSON object at a time to parse into an AppleTunesTrack. The two threads share only the
 * request array and the cancellation source, and Reset or a new Initialize cancels the running
 * download and clears the read cursor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALMEBEX.Miscellaneous.Tools;
using SharpJSON;
using WebContext = VALMEBEX.Miscellaneous.Tools.WebHelper.WebContext;

namespace VALMEBEX.Player.Logic.Search.Apple
{
    // this JSON parser greatly assumes that Apple iTunes search service result will use the same format as it does now for years
    public class AppleTunesTracksProvider
    {
        #region Private classes

        /// <summary>
        /// One request: its country code, its URL, and the downloaded text. The background task
        /// writes RawData and then sets RawDataReady, and the consumer reads RawData only after
        /// that event or cancellation has fired.
        /// </summary>
        private class SingleSearchContext
        {
            public volatile string CountryCode;
            public volatile string SearchUrl;
            public volatile string RawData;

            public ManualResetEvent RawDataReady;
        }

        /// <summary>
        /// Everything one Initialize call starts: the search terms and a web context bound to this
        /// search's own token. It also holds the optional registration that forwards the caller's
        /// cancellation, the cancellation source, the running task and the ordered request list.
        /// </summary>
        private class BackgroundSearchContext
        {
            public volatile string Query;
            public volatile string Artist;
            public volatile string Album;
            public WebContext WebContext;
            public RegisteredWaitHandle WebContextCancellationWaitHandle;

            public CancellationTokenSource CancellationSource;
            public Task SearchTask;
            public SingleSearchContext[] SearchContexts;
        }

        #endregion

        
        #region Private fields and methods

        /// <summary>
        /// {0} is a country code and {1} the escaped term. This form matches any field, the artist
        /// form below matches only the artist, and the album form matches the album title with a
        /// smaller result limit.
        /// </summary>
        private const string SearchUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&limit=350&country={0}&term={1}";
        private const string SearchArtistUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&attribute=artistTerm&limit=350&country={0}&term={1}";
        private const string SearchAlbumUrlTemplate = "https://itunes.apple.com/search?media=music&entity=song&attribute=albumTerm&limit=100&country={0}&term={1}";

        /// <summary>
        /// Null until the first Initialize and again after Reset, and GetNextTrack returns false
        /// while it is null.
        /// </summary>
        private BackgroundSearchContext _backgroundSearchContext;

        private const int CountriesToSearchCount = 10; // effective count can be less (for instance, if duplicates in CountriesOrder are available)
        /// <summary>
        /// The default countries in priority order, filled once by the constructor and used
        /// whenever Initialize gets no usable country list.
        /// </summary>
        private string[] _countriesToSearch;

        /// <summary>
        /// Read cursor over the current download. _searchContextIndex is the request being read and
        /// _rawData its text, while _rawIndex is the next scan position, with -1 meaning move on to
        /// the next request. _resultsCount is the count the service reported, _resultsStartIndex
        /// and _resultsEndIndex bound the inside of the results array, and _processedResultsCount
        /// counts the objects already cut out.
        /// </summary>
        private int _searchContextIndex;
        private string _rawData;
        private int _rawIndex;
        private int _resultsCount;
        private int _resultsStartIndex;
        private int _resultsEndIndex;
        private int _processedResultsCount;

        #endregion


        #region Constructors

        /// <summary>
        /// Runs once per process, before any instance exists, so the table and the code set are
        /// ready for every constructor call.
        /// </summary>
        static AppleTunesTracksProvider()
        {
            // Each row holds a display name, a two-letter code and a currency. Only the code
            // column is read here: to check codes, and in row order to fill up the default country
            // list.
            AvailableCountries = new[,]
                                     {
                                         { "United States", "US", "USD" },
                                         { "United Kingdom", "GB", "GBP" },
                                         { "Russia", "RU", "RUB" },
                                         { "France", "FR", "EUR" },
                                         { "Italy", "IT", "EUR" },
                                         { "Spain", "ES", "EUR" },
                                         { "Germany", "DE", "EUR" },
                                         { "Austria", "AT", "EUR" },
                                         { "Netherlands", "NL", "EUR" },
                                         { "Brazil", "BR", "USD" },
                                         { "Japan", "JP", "JPY" },
                                         { "Australia", "AU", "AUD" },
                                         { "Philippines", "PH", "USD" },
                                         { "Turkey", "TR", "TRY" },
                                         { "Canada", "CA", "CAD" },
                                         { "Ukraine", "UA", "USD" },
                                         { "Anguilla", "AI", "USD" },
                                         { "Antigua & Barbuda", "AG", "USD" },
                                         { "Argentina", "AR", "USD" },
                                         { "Armenia", "AM", "USD" },
                                         { "Azerbaijan", "AZ", "USD" },
                                         { "Bahamas", "BS", "USD" },
                                         { "Bahrain", "BH", "USD" },
                                         { "Barbados", "BB", "USD" },
                                         { "Belarus", "BY", "USD" },
                                         { "Belgium", "BE", "EUR" },
                                         { "Belize", "BZ", "USD" },
                                         { "Bermuda", "BM", "USD" },
                                         { "Bolivia", "BO", "USD" },
                                         { "Botswana", "BW", "USD" },
                                         { "British Virgin Islands", "VG", "USD" },
                                         { "Brunei Darussalam", "BN", "USD" },
                                         { "Bulgaria", "BG", "EUR" },
                                         { "Burkina Faso", "BF", "USD" },
                                         { "Cambodia", "KH", "USD" },
                                         { "Cape Verde", "CV", "USD" },
                                         { "Cayman Islands", "KY", "USD" },
                                         { "Chile", "CL", "USD" },
                                         { "Colombia", "CO", "USD" },
                                         { "Costa Rica", "CR", "USD" },
                                         { "Cyprus", "CY", "EUR" },
                                         { "Czech Republic", "CZ", "EUR" },
                                         { "Denmark", "DK", "DKK" },
                                         { "Dominica", "DM", "USD" },
                                         { "Dominican Rep.", "DO", "USD" },
                                         { "Ecuador", "EC", "USD" },
                                         { "Egypt", "EG", "USD" },
                                         { "El Salvador", "SV", "USD" },
                                         { "Estonia", "EE", "EUR" },
                                         { "Fiji", "FJ", "USD" },
                                         { "Finland", "FI", "EUR" },
                                         { "Gambia", "GM", "USD" },
                                         { "Ghana", "GH", "USD" },
                                         { "Greece", "GR", "EUR" },
                                         { "Grenada", "GD", "USD" },
                                         { "Guatemala", "GT", "USD" },
                                         { "Guinea-Bissau", "GW", "USD" },
                                         { "Honduras", "HN", "USD" },
                                         { "Hong Kong", "HK", "HKD" },
                                         { "Hungary", "HU", "EUR" },
                                         { "India", "IN", "INR" },
                                         { "Indonesia", "ID", "IDR" },
                                         { "Ireland", "IE", "EUR" },
                                         { "Israel", "IL", "ILS" },
                                         { "Jordan", "JO", "USD" },
                                         { "Kazakstan", "KZ", "USD" },
                                         { "Kenya", "KE", "USD" },
                                         { "Kyrgyzstan", "KG", "USD" },
                                         { "Lao People's Democratic Republic", "LA", "USD" },
                                         { "Latvia", "LV", "EUR" },
                                         { "Lebanon", "LB", "USD" },
                                         { "Lithuania", "LT", "EUR" },
                                         { "Luxembourg", "LU", "EUR" },      
                                         { "Macao", "MO", "USD" },
                                         { "Malaysia", "MY", "USD" },
                                         { "Malta", "MT", "EUR" },
                                         { "Mauritius", "MU", "USD" },
                                         { "Mexico", "MX", "MXN" },
                                         { "Micronesi", "VALMEBEX", "USD" },
                                         { "Mongolia", "MN", "USD" },
                                         { "Mozambique", "MZ", "USD" },
                                         { "Namibia", "NA", "USD" },
                                         { "Nepal", "NP", "USD" },
                                         { "New Zealand", "NZ", "NZD" },
                                         { "Nicaragua", "NI", "USD" },
                                         { "Niger", "NE", "USD" },
                                         { "Nigeria", "NG", "USD" },
                                         { "Norway", "NO", "NOK" },
                                         { "Oman", "OM", "USD" },
                                         { "Panama", "PA", "USD" },
                                         { "Papua New Guinea", "PG", "USD" },
                                         { "Paraguay", "PY", "USD" },
                                         { "Peru", "PE", "USD" },
                                         { "Poland", "PL", "EUR" },
                                         { "Portugal", "PT", "EUR" },
                                         { "Qatar", "QA", "USD" },
                                         { "Republic of Moldova", "MD", "USD" },
                                         { "Romania", "RO", "EUR" },
                                         { "Saudi Arabia", "SA", "SAR" },
                                         { "Singapore", "SG", "SGD" },
                                         { "Slovakia", "SK", "EUR" },
                                         { "Slovenia", "SI", "EUR" },
                                         { "South Africa", "ZA", "ZAR" },
                                         { "Sri Lanka", "LK", "USD" },
                                         { "St. Kitts & Nevis", "KN", "USD" },
                                         { "Swaziland", "SZ", "USD" },
                                         { "Sweden", "SE", "SEK" },
                                         { "Switzerland", "CH", "CHF" },
                                         { "Taiwan", "TW", "TWD" },
                                         { "Tajikistan", "TJ", "USD" },
                                         { "Tanzania", "TZ", "USD" },
                                         { "Thailand", "TH", "USD" },
                                         { "Trinidad & Tobago", "TT", "USD" },
                                         { "Turkmenistan", "TM", "USD" },
                                         { "Uganda", "UG", "USD" },
                                         { "United Arab Emirates", "AE", "AED" },
                                         { "Uzbekistan", "UZ", "USD" },
                                         { "Venezuela", "VE", "USD" },
                                         { "Vietnam", "VN", "USD" },
                                         { "Zimbabwe", "ZW", "USD" },
                                         { "China", "CN", "CNY" },
                                         { "Albania", "AL", "USD" },
                                         { "Algeria", "DZ", "USD" },
                                         { "Angola", "AO", "USD" },
                                         { "Bhutan", "BT", "USD" },
                                         { "Benin", "BJ", "USD" },
                                         { "Chad", "TD", "USD" },
                                         { "Congo", "CG", "USD" },
                                         { "Croatia", "HR", "USD" },
                                         { "Guyana", "GY", "USD" },
                                         { "Iceland", "IS", "USD" },
                                         { "Jamaica", "JM", "USD" },
                                         { "Kuwait", "KW", "USD" },
                                         { "Liberia", "LR", "USD" },
                                         { "Macedonia", "MK", "USD" },
                                         { "Madagascar", "MG", "USD" },
                                         { "Malawi", "MW", "USD" },
                                         { "Mali", "ML", "USD" },
                                         { "Mauritania", "MR", "USD" },
                                         { "Montserrat", "MS", "USD" },
                                         { "Pakistan", "PK", "USD" },
                                         { "Palau", "PW", "USD" },
                                         { "Republic of Korea", "KR", "USD" },
                                         { "Sao Tome and Principe", "ST", "USD" },
                                         { "Senegal", "SN", "USD" },
                                         { "Seychelles", "SC", "USD" },
                                         { "Sierra Leone", "SL", "USD" },
                                         { "Solomon Islands", "SB", "USD" },
                                         { "St. Lucia", "LC", "USD" },
                                         { "St. Vincent & The Grenadines", "VC", "USD" },
                                         { "Suriname", "SR", "USD" },
                                         { "Tunisia", "TN", "USD" },
                                         { "Turks & Caicos", "TC", "USD" },
                                         { "Uruguay", "UY", "USD" },
                                         { "Yemen", "YE", "USD" }
                                     };

            // The code column as a set, so the checks in OrganizeCountriesOrder and
            // FilterCountries are hash lookups rather than table scans.
            AvailableCountryCodes = new HashSet<string>();
            for (int i = 0; i < AvailableCountries.GetLength(0); i++)
                AvailableCountryCodes.Add(AvailableCountries[i, 1]);
        }

        /// <summary>
        /// The default country list is worked out once here from the current system culture and
        /// jamLanguage, and every later Initialize reuses it. A name the CultureInfo constructor
        /// does not recognise makes it throw.
        /// </summary>
        public AppleTunesTracksProvider(string jamLanguage) // it`s appreciated that jamLanguage is in contracted form (e.g. "en" instead of "en-US")
        {
            _countriesToSearch = new string[CountriesToSearchCount];
            OrganizeCountriesOrder(jamLanguage);

            _backgroundSearchContext = null;
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Query search: album stays null, so CommonInitialize builds the artist-only and any-field
        /// pair of requests for each country.
        /// </summary>
        public void Initialize(string query, string[] countries = null, WebContext webContext = null)
        {
            CommonInitialize(query, null, null, countries, webContext);
        }

        /// <summary>
        /// Album search: a non-null album selects album-title requests, and GetAppleTrack then
        /// drops results whose artist and album both differ from the ones given.
        /// </summary>
        public void Initialize(string artist, string album, string[] countries = null, WebContext webContext = null)
        {
            CommonInitialize(null, artist, album, countries, webContext);
        }

        /// <summary>
        /// Cancels the running download, and the background loop checks that token before each
        /// request. It then rewinds the cursor. _searchContextIndex goes to -1 so the first
        /// increment in PrepareRawData lands on request 0, and _rawIndex goes to -1 to force that
        /// step.
        /// </summary>
        public void Reset()
        {
            if (_backgroundSearchContext != null)
            {
                _backgroundSearchContext.CancellationSource.Cancel();
                _backgroundSearchContext = null;
            }
            _searchContextIndex = -1;
            _rawData = "";
            _rawIndex = -1;
            _resultsCount = 0;
            _resultsStartIndex = -1;
            _resultsEndIndex = -1;
            _processedResultsCount = 0;
        }

        /// <summary>
        /// Pulls results lazily, each call resuming where the last one stopped. Returns false
        /// before any Initialize and once every request is used up. Objects that cannot be cut out
        /// or parsed, and filtered-out results, are skipped silently.
        /// </summary>
        public bool GetNextTrack(out AppleTunesTrack track)
        {
            track = null;

            if (_backgroundSearchContext == null) // if we were not properly initialized, return false
                return false;

            while (true)
            {
                // A false result here is final for this search: the request index has passed the
                // end, and every later call increments it again and returns false too.
                if (!PrepareRawData()) // raw data can be not prepared when we did not start search yet, when we finished search already, or when currently processed search context produced no results
                    return false;

                // A null raw result has already set _rawIndex to -1, so on the next loop turn
                // PrepareRawData moves on to the following request.
                string rawResult = GetNextRawResult();
                if (rawResult != null)
                {
                    // GetAppleTrack returns null both for objects it cannot parse and for
                    // filtered-out results, and in both cases the loop goes on with the next
                    // object.
                    track = GetAppleTrack(rawResult);
                    if (track != null)
                        break;
                }
            }

            return true;
        }

        #endregion


        #region Apple store countries

        /// <summary>
        /// Built by the static constructor, never reassigned afterwards, and shared by all
        /// instances.
        /// </summary>
        private static readonly string[,] AvailableCountries;
        private static readonly HashSet<string> AvailableCountryCodes;

        #endregion


        #region Private methods

        /// <summary>
        /// Returns the region part of a culture name made of exactly two parts, so "en-US" gives
        /// "US". A neutral name such as "en", or a name with three parts, gives an empty string,
        /// which no row of the table matches.
        /// </summary>
        private static string GetCountryFromCultureInfo(CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                return "";

            if (cultureInfo.TextInfo.CultureName == null)
                return "";

            var cultureNameParts = cultureInfo.TextInfo.CultureName.Split(new[] { '-' });
            if (cultureNameParts.Length == 2)
                return cultureNameParts[1];

            return "";
        }

        /// <summary>
        /// Builds up to CountriesToSearchCount distinct codes in this order: the system culture's
        /// country if the store has it, otherwise US, then the jamLanguage country, then table rows
        /// in order. Example: system culture de-DE with jamLanguage "en", which has no region and
        /// adds nothing, gives DE, US, GB, RU, FR, IT, ES, AT, NL, BR.
        /// </summary>
        private void OrganizeCountriesOrder(string jamLanguage) // it`s appreciated that jamLanguage is in contracted form (e.g. "en" instead of "en-US")
        {
            int index = 0;
            var set = new HashSet<string>();

            // create and add country from system settings
            var systemCountry = GetCountryFromCultureInfo(CultureInfo.CurrentCulture);
            if (AvailableCountryCodes.Contains(systemCountry))
            {
                _countriesToSearch[index++] = systemCountry;
                set.Add(systemCountry);
            }

            // if country from system settings is not in available countries add US anyway
            if (!set.Contains(systemCountry))
            {
                // This runs only when the system country was not added just above, so US takes
                // first place in that case.
                _countriesToSearch[index++] = "US";
                set.Add("US");
            }

            // add country from JAM settings if it is in available countries and not already added
            var jamCountry = GetCountryFromCultureInfo(new CultureInfo(jamLanguage));
            if (AvailableCountryCodes.Contains(jamCountry) && !set.Contains(jamCountry))
            {
                // The set check keeps the list free of duplicates, for example when the
                // jamLanguage country equals the system country.
                _countriesToSearch[index++] = jamCountry;
                set.Add(jamCountry);
            }

            // finally fill up _countriesToSearch with countries from available codes
            for (int i = 0; i < AvailableCountries.GetLength(0) && index < _countriesToSearch.Length; i++)
            {
                // The loop ends once the array is full, and with a table this long the list always
                // ends up holding all ten codes.
                var code = AvailableCountries[i, 1];
                if (!set.Contains(code))
                {
                    _countriesToSearch[index++] = code;
                    set.Add(code);
                }
            }
        }

        /// <summary>
        /// Keeps only codes found in the store table, in the order given and with any duplicates
        /// kept. It falls back to the defaults when the list is null or empty or nothing survives,
        /// so a search has at least one country. Example: {"XX","FR"} gives {"FR"}, while {"XX"}
        /// gives the default list.
        /// </summary>
        private string[] FilterCountries(string[] countries)
        {
            if (countries == null || countries.Length == 0)
                return _countriesToSearch;

            var filteredCountries = countries.Where(c => AvailableCountryCodes.Contains(c)).ToArray();
            if (filteredCountries.Length == 0)
                return _countriesToSearch;

            return filteredCountries;
        }

        private SingleSearchContext[] CreateSearchContextsForQuery(string[] countries, string query)
        {
            // Percent-encodes the term so it stays one query-string value, and throws when query
            // is null.
            string escapedQuery = Uri.EscapeDataString(query);

            // we will create two search contexts per country: one is for artist search (higher priority) and one is for any match search (lower priority)
            var result = new SingleSearchContext[countries.Length << 1];
            // Country j takes slots 2j (artist only) and 2j+1 (any field), so {"US","GB"} gives
            // US-artist, US-any, GB-artist, GB-any. Artist matches come first for each country.
            // The loop stops at the first null entry.
            string country;
            for (int j = 0; j < countries.Length && (country = countries[j]) != null; j++)
            {
                // Each event starts unsignalled, so the consumer blocks on it until the background
                // task stores the text. RawData starts empty rather than null.
                result[j << 1] = new SingleSearchContext
                                     {
                                         CountryCode = country,
                                         SearchUrl = string.Format(SearchArtistUrlTemplate, country, escapedQuery),
                                         RawData = "",
                                         RawDataReady = new ManualResetEvent(false)
                                     };
                result[(j << 1) + 1] = new SingleSearchContext
                                           {
                                               CountryCode = country,
                                               SearchUrl = string.Format(SearchUrlTemplate, country, escapedQuery),
                                               RawData = "",
                                               RawDataReady = new ManualResetEvent(false)
                                           };
            }

            return result;
        }

        private SingleSearchContext[] CreateSearchContextsForAlbum(string[] countries, string album)
        {
            string escapedQuery = Uri.EscapeDataString(album);

            // One request per country in the order given, with no artist-only pass.
            var result = new SingleSearchContext[countries.Length];
            string country;
            for (int j = 0; j < countries.Length && (country = countries[j]) != null; j++)
            {
                result[j] = new SingleSearchContext
                                {
                                    CountryCode = country,
                                    SearchUrl = string.Format(SearchAlbumUrlTemplate, country, escapedQuery),
                                    RawData = "",
                                    RawDataReady = new ManualResetEvent(false)
                                };
            }

            return result;
        }

        /// <summary>
        /// Order matters here. Reset cancels the previous task before the field is replaced, and
        /// the new context is complete before the task starts, because DoBackgroundSearch reads the
        /// field once when it begins.
        /// </summary>
        private void CommonInitialize(string query, string artist, string album, string[] countries, WebContext webContext)
        {
            // cleanup state
            Reset();

            // fill in a new background search context
            _backgroundSearchContext = new BackgroundSearchContext();
            _backgroundSearchContext.Query = query;
            _backgroundSearchContext.Artist = artist;
            _backgroundSearchContext.Album = album;
            _backgroundSearchContext.CancellationSource = new CancellationTokenSource();
            var ct = _backgroundSearchContext.CancellationSource.Token;
            // Cancellation is set to this search's own token, so Reset can stop these downloads by
            // cancelling a source this class owns.
            _backgroundSearchContext.WebContext = new WebContext(webContext) {Cancellation = ct};
            // A caller token that can be cancelled is forwarded. Its wait handle is watched on the
            // thread pool once, with no timeout, and the callback then cancels this search's
            // source. A token that can never be cancelled gets no registration.
            if (webContext == null || webContext.Cancellation.CanBeCanceled == false)
                _backgroundSearchContext.WebContextCancellationWaitHandle = null;
            else
                _backgroundSearchContext.WebContextCancellationWaitHandle = ThreadPool.RegisterWaitForSingleObject(webContext.Cancellation.WaitHandle, WebContextCancellationCallback, _backgroundSearchContext.CancellationSource, Timeout.Infinite, true);
            // A non-null album selects the album requests, otherwise the query requests are built
            // from the query text.
            var filteredCountries = FilterCountries(countries);
            _backgroundSearchContext.SearchContexts = album == null ? CreateSearchContextsForQuery(filteredCountries, query) : CreateSearchContextsForAlbum(filteredCountries, album);
            // Because the task is started with ct, it may never run if the search is cancelled
            // first. PrepareRawData still returns in that case, because it also waits on that
            // token's handle.
            _backgroundSearchContext.SearchTask = new TaskFactory(TaskScheduler.Default).StartNew(DoBackgroundSearch, ct);
        }

        /// <summary>
        /// Runs on a thread-pool thread when the caller's token is cancelled, with state being the
        /// search's source passed at registration. Any exception from Cancel is swallowed, so
        /// nothing escapes on that thread.
        /// </summary>
        private void WebContextCancellationCallback(object state, bool timedOut)
        {
            try
            {
                (state as CancellationTokenSource).Cancel();
            }
            catch { }
        }

        /// <summary>
        /// Downloads the requests strictly in order. The consumer reads in the same order, so it
        /// can parse the first request while later ones are still loading.
        /// </summary>
        private void DoBackgroundSearch()
        {
            // Read once into a local. A Reset or new Initialize may replace the field, but this
            // run keeps working on its own context and cleans up its own registration.
            var context = _backgroundSearchContext;
            try
            {
                var cancellationToken = context.CancellationSource.Token;
                foreach (var searchContext in context.SearchContexts)
                {
                    try
                    {
                        // The break happens inside the try, so it skips the Set below for this
                        // request, and the loop after the foreach sets that event instead.
                        if (cancellationToken.IsCancellationRequested)
                            break;

                        // A failed download leaves empty text, which UpdateResultsCount treats as
                        // having no results, so the consumer simply moves on.
                        searchContext.RawData = WebHelper.GetAllWebContentAsText(searchContext.SearchUrl, context.WebContext);
                    }
                    catch
                    {
                        searchContext.RawData = "";
                    }

                    // Signalled right after each download, so a PrepareRawData wait ends as soon
                    // as its own request is ready rather than when all are done.
                    searchContext.RawDataReady.Set();
                }

                // After a cancellation break, the remaining events were never set. Setting every
                // event here releases any consumer waiting on them, and setting an event that is
                // already set has no effect.
                for (int i = 0; i < context.SearchContexts.Length; i++)
                    context.SearchContexts[i].RawDataReady.Set();
            }
            finally
            {
                // Runs even if the loop throws. Unregistering stops watching the caller's token
                // once this search has ended.
                if (context.WebContextCancellationWaitHandle != null)
                {
                    // let us not wait for web context to signal us that it have been cancelled anymore
                    context.WebContextCancellationWaitHandle.Unregister(null);
                    context.WebContextCancellationWaitHandle = null;
                }
            }
        }

        /// <summary>
        /// Reads the reported result count and leaves _rawIndex just after it. If the text lacks
        /// the expected shape, it sets the count to 0 and _rawIndex to -1. Example: for
        /// {"resultCount":2,"results":[...]} the colon is at 14, the number starts at 15 and the
        /// comma is at 16. "2" parses, and _rawIndex becomes 17.
        /// </summary>
        private void UpdateResultsCount()
        {
            int i = _rawData.IndexOf("\"resultCount\"", StringComparison.Ordinal); // resultCount property is present in assumed format
            if (i >= 0)
            {
                int colonIndex = _rawData.IndexOf(':', i + "\"resultCount\"".Length);
                if (colonIndex >= 0)
                {
                    colonIndex++;

                    int commaIndex = _rawData.IndexOf(',', colonIndex + 1);
                    int resultsCount;
                    // Spaces around the number are allowed, and a count that fails to parse is
                    // treated as missing.
                    if (commaIndex >= 0 && int.TryParse(_rawData.Substring(colonIndex, commaIndex - colonIndex), NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite, CultureInfo.InvariantCulture, out resultsCount))
                    {
                        _rawIndex = commaIndex + 1;
                        _resultsCount = resultsCount;
                        return;
                    }
                }
            }

            _resultsCount = 0;
            _rawIndex = -1;
        }

        /// <summary>
        /// Finds the inside of the results array, from just after '[' to just before the last ']'
        /// that comes before the text's last '}'. An empty array such as "results":[]} puts the end
        /// one before the start, so the request counts as failed and all three indexes become -1.
        /// </summary>
        private void UpdateEntriesIndexes()
        {
            int i = _rawData.IndexOf("\"results\"", _rawIndex, StringComparison.Ordinal); // results property is present in assumed format
            if (i >= 0)
            {
                i = _rawData.IndexOf(':', i + "\"results\"".Length);
                if (i >= 0)
                {
                    i = _rawData.IndexOf('[', i + 1);
                    if (i >= 0)
                    {
                        _resultsStartIndex = i + 1;

                        // Searching from the end instead of matching brackets relies on the array
                        // being the last member of the outer object.
                        i = _rawData.LastIndexOf('}');
                        if (i >= 0)
                        {
                            i = _rawData.LastIndexOf(']', i - 1);
                            if (i >= 0)
                            {
                                // The end index is inclusive, and _rawIndex then starts the object
                                // scan at the first character inside the brackets.
                                _resultsEndIndex = i - 1;
                                if (_resultsEndIndex >= _resultsStartIndex)
                                {
                                    _rawIndex = _resultsStartIndex;
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            // we failed for some reason, nullify all indexes
            _resultsStartIndex = -1;
            _resultsEndIndex = -1;
            _rawIndex = -1;
        }

        /// <summary>
        /// Makes sure a request with usable results is loaded, and returns true at once while the
        /// current one still has unread objects. Each loop turn moves to the next request and waits
        /// for its download or for cancellation. Empty or malformed downloads are passed over, and
        /// false means all requests are used up.
        /// </summary>
        private bool PrepareRawData()
        {
            while (_rawIndex < 0)
            {
                var searchContexts = _backgroundSearchContext.SearchContexts;
                _searchContextIndex++;
                if (_searchContextIndex >= searchContexts.Length)
                    return false;

                var searchContext = searchContexts[_searchContextIndex];
                // Also waiting on the token's handle stops the consumer from blocking when the
                // task was cancelled before signalling. RawData may then still be empty, and the
                // request is passed over.
                WaitHandle.WaitAny(new[] { searchContext.RawDataReady, _backgroundSearchContext.CancellationSource.Token.WaitHandle });
                _rawData = searchContext.RawData;

                UpdateResultsCount();
                if (_rawIndex >= 0)
                {
                    UpdateEntriesIndexes();
                    if (_rawIndex >= 0)
                    {
                        // The counter restarts for each request, because _resultsCount belongs to
                        // one download.
                        _processedResultsCount = 0;
                        break;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the index of the first '}' outside string literals at or after resultStartIndex,
        /// or -1 if there is none. A quote with a backslash just before it does not end a string.
        /// Nested braces are not counted, so the object ends at its first closing brace outside
        /// quotes.
        /// </summary>
        private int GetResultEndIndex(int resultStartIndex)
        {
            char prevChar = (char)0;
            bool inQuote = false;
            for (int i = resultStartIndex; i < _rawData.Length; i++)
            {
                char c = _rawData[i];
                if (inQuote)
                {
                    if (c == '"' && prevChar != '\\')
                        inQuote = false;
                }
                else
                {
                    if (c == '"')
                        inQuote = true;
                    else
                    {
                        if (c == '}')
                        {
                            return i;
                        }
                    }
                }
                prevChar = c;
            }

            return -1;
        }

        /// <summary>
        /// Cuts the next {...} object from _rawIndex onward and moves past it. It stops after
        /// _resultsCount objects even if more text follows. When finished, or when no object can be
        /// cut, it sets _rawIndex to -1, which tells PrepareRawData to load the next request.
        /// </summary>
        private string GetNextRawResult()
        {
            if (_processedResultsCount < _resultsCount)
            {
                int startIndex = _rawData.IndexOf('{', _rawIndex);
                if (startIndex >= 0)
                {
                    // The scan begins after the opening brace, so that brace is not taken as the
                    // object's end.
                    int endIndex = GetResultEndIndex(startIndex + 1);
                    if (endIndex >= 0 && endIndex >= startIndex)
                    {
                        string result = _rawData.Substring(startIndex, endIndex - startIndex + 1);
                        _processedResultsCount++;
                        _rawIndex = endIndex + 1;
                        return result;
                    }
                }
            }

            _rawIndex = -1;
            return null;
        }

        /// <summary>
        /// Maps one result object to a track, returning null when the result is filtered out or
        /// when parsing or any field read throws, since the catch swallows it. artistName,
        /// trackName, trackTimeMillis, trackNumber and artworkUrl100 are read with GetString and
        /// GetInt, while collectionName and releaseDate use the defaulting getter.
        /// </summary>
        private AppleTunesTrack GetAppleTrack(string rawResult)
        {
            try
            {
                // at this point we are sure that rawResult is valid JSON object string that contains all results assumed props
                var resultJsonObject = new JSONObject(rawResult);
                var track = new AppleTunesTrack();
                // Artist and album are read first because the filter below needs them. With both
                // an artist and an album requested, a result is dropped only when its artist and
                // its album both differ from them.
                track.ArtistName = resultJsonObject.GetString("artistName");
                track.AlbumName = resultJsonObject.GetStringDefault("collectionName", "");

                // skip results that we don`t need
                if (_backgroundSearchContext.Artist != null && _backgroundSearchContext.Album != null && _backgroundSearchContext.Artist != track.ArtistName && _backgroundSearchContext.Album != track.AlbumName)
                    return null;

                track.TrackName = resultJsonObject.GetString("trackName");
                int trackDurationMs = resultJsonObject.GetInt("trackTimeMillis");
                // Milliseconds become a TimeSpan, so 215000 gives 3 minutes 35 seconds. The
                // searcher compares duration together with track name to drop duplicate results.
                track.Duration = new TimeSpan(0, 0, 0, 0, trackDurationMs);

                // album release date can be not present (for instance, when just signed recorded on non-existent label release singles to Apple store)
                // but it will be present if such information is available on Apple store
                string releaseDate = resultJsonObject.GetStringDefault("releaseDate", null);
                DateTime date;
                // DateTime.TryParse uses the current culture. A date that is missing, empty or
                // cannot be parsed leaves AlbumYear null instead of failing the whole track.
                if (!string.IsNullOrEmpty(releaseDate) && DateTime.TryParse(releaseDate, out date))
                {
                    date = date.ToUniversalTime(); // time can sometimes matter (usually just after midnight)
                    track.AlbumYear = date.Year;
                }
                else
                    track.AlbumYear = null;

                // corrected track number such as '13'
                track.TrackNumber = resultJsonObject.GetInt("trackNumber");

                // country code
                track.Country = _backgroundSearchContext.SearchContexts[_searchContextIndex].CountryCode;

                // optional cover URI
                track.CoverUrl = resultJsonObject.GetString("artworkUrl100");

                // The Country set above is the code of the request at _searchContextIndex. That is
                // still the request this object was cut from, because parsing happens before the
                // next PrepareRawData call can advance the index.
                return track;
            }
            catch
            {
                return null;
            }
        }

        #endregion
    }
}
