/*
 * Holds the query text, which later continue requests reuse.
 */
namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class GeneralSearchRequest : SearchRequest
    {
        public string Query { get; set; }
    }
}
