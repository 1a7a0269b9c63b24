using System;
using System.IO;
using VALMEBEX.Player.Infrastructure.Abstract;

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
