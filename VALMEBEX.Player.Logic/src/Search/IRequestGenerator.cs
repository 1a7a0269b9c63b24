/*
 * Declares turning one string parameter into a request string.
 */
namespace VALMEBEX.Player.Logic.Search
{
    public interface IRequestGenerator
    {
        string GenerateRequest(string parameter);
    }
}
