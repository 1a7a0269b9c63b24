/*
 * Starts a process from System.Diagnostics start info and returns an IProcess handle.
 */
using SystemProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace VALMEBEX.Player.Infrastructure.Abstract
{
	public interface IProcessInfrastructure
	{
		IProcess Start(SystemProcessStartInfo startInfo);
	}
}
