/*
 * Abstracts a process that can be started, waited on, and read for standard output and exit code.
 */
using System;
using System.IO;

namespace VALMEBEX.Player.Infrastructure.Abstract
{
	public interface IProcess : IDisposable
	{
		void Start();
		void WaitForExit();
		void WaitForExit(int milliseconds);
		StreamReader StandardOutput { get; }
		int ExitCode { get; }
	}
}
