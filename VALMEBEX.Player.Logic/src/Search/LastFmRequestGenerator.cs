namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Turns the method part of a Last.fm request, e.g. "method=artist.search&amp;artist=x", into
    /// the full JSON request URL with the API key.
    /// </summary>
    public class LastFmRequestGenerator : IRequestGenerator
    {
        private const string RequestTemplate = "http://ws.audioscrobbler.com/2.0/?{0}&api_key={1}&format=json";

        private readonly string _apiKey;

        public LastFmRequestGenerator(string apiKey)
        {
            _apiKey = apiKey;
        }

        public string GenerateRequest(string parameter)
        {
            return string.Format(RequestTemplate, parameter, _apiKey);
        }
    }
}
