/*
 * Bundles a process service and a network service into one IInfrastructure object, exposing each
 * through a read-only property.
 */
using VALMEBEX.Player.Infrastructure.Abstract;

namespace VALMEBEX.Player.Infrastructure.Implementation
{
    public class Infrastructure : IInfrastructure
    {
        private IProcessInfrastructure _processInfrastructure;
        private INetworkInfrastructure _networkInfrastructure;

        /// <summary>
        /// Both parameters default to null and are stored without checks, so an omitted service
        /// makes its property return null.
        /// </summary>
        public Infrastructure(IProcessInfrastructure processInfrastructure = null, INetworkInfrastructure networkInfrastructure = null)
        {
            _processInfrastructure = processInfrastructure; 
            _networkInfrastructure  = networkInfrastructure;
        }

        public IProcessInfrastructure ProcessInfrastructure { get { return _processInfrastructure; } }
        public INetworkInfrastructure NetworkInfrastructure { get { return _networkInfrastructure; } }
    }
}
