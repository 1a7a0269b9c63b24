namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Holds the Last.fm API key that every Last.fm request carries.
    /// </summary>
    public static class LastFmApiKeyStorage
    {
        private const string ApiKey = "YOUR_LASTFM_API_KEY";

        public static string GetKey()
        {
            return ApiKey;
        }
    }
}
