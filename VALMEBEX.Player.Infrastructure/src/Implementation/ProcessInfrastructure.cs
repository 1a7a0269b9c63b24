/*
 * Launches a process with Process.Start and returns it wrapped in the internal Process adapter,
 * which the caller then owns and disposes.
 */
using VALMEBEX.Player.Infrastructure.Abstract;
using SystemProcess = System.Diagnostics.Process;
using SystemProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace VALMEBEX.Player.Infrastructure.Implementation
{
	public class ProcessInfrastructure : IProcessInfrastructure
	{
		public IProcess Start(SystemProcessStartInfo startInfo)
		{
			return new Process(SystemProcess.Start(startInfo));
		}
	}
}
