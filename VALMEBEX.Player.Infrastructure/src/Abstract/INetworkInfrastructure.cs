/*
 * Factory that creates an IHttpWebRequest for a given URL string.
 */
namespace VALMEBEX.Player.Infrastructure.Abstract
{
	public interface INetworkInfrastructure
    {
		IHttpWebRequest Create(string url);
    }
}
