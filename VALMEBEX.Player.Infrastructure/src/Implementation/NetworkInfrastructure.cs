/*
 * Default network factory: each Create call returns a new HttpWebRequest built from the URL.
 */
using VALMEBEX.Player.Infrastructure.Abstract;

namespace VALMEBEX.Player.Infrastructure.Implementation
{
    public class NetworkInfrastructure : INetworkInfrastructure
    {
		public IHttpWebRequest Create(string url)
		{
			return new HttpWebRequest(url);			
		}
    }
}
