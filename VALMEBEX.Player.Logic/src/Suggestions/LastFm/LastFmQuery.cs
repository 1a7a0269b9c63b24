/*
 * A value type that holds a LastFmMethod, a query string and a results limit; its constructor
 * assigns all three fields.
 */
namespace VALMEBEX.Player.Logic.Suggestions.LastFm
{
    public struct LastFmQuery
    {
        public LastFmMethod Method;
        public string Query;
        public int ResultsLimit;

        public LastFmQuery(LastFmMethod method, string query, int resultsLimit)
        {
            Method = method;
            Query = query;
            ResultsLimit = resultsLimit;
        }
    }
}
