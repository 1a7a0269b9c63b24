/*
 * Adapts a System.Diagnostics.Process to IProcess, with every member forwarding directly to the
 * wrapped process.
 */
using System.IO;
using VALMEBEX.Player.Infrastructure.Abstract;
using SystemProcess = System.Diagnostics.Process;

namespace VALMEBEX.Player.Infrastructure.Implementation
{
	internal class Process : IProcess
	{
		/// <summary>
		/// Owned by this wrapper: Dispose disposes it, so it must not be used afterward.
		/// </summary>
		private SystemProcess _process;

		public Process(SystemProcess process)
		{
			_process = process;
		}

		public int ExitCode { get { return _process.ExitCode; } }
		public StreamReader StandardOutput { get { return _process.StandardOutput; } }

		public void Dispose()
		{
			_process.Dispose();
		}

		public void WaitForExit()
		{
			_process.WaitForExit();
		}

		public void WaitForExit(int milliseconds)
		{
			_process.WaitForExit(milliseconds);
		}

		public void Start()
		{
			_process.Start();
		}
	}
}
