/*
 * Groups the process and network services behind one accessor object.
 */
namespace VALMEBEX.Player.Infrastructure.Abstract
{
    public interface IInfrastructure
    {
		IProcessInfrastructure ProcessInfrastructure { get; }
		INetworkInfrastructure NetworkInfrastructure { get; }
    }
}
