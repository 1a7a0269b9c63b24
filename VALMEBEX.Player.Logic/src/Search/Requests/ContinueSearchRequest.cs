/*
 * Asks to continue the current general search; it carries no data.
 */
namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class ContinueSearchRequest : SearchRequest
    {
    }
}
