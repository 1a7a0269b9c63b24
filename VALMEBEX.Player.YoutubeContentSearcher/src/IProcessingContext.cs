/*
 * Pause, resume and cancel controls plus a cancellation token for a long-running operation, with
 * CheckProcessState to check that state.
 */
using System.Threading;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface IProcessingContext
	{
		void Pause();
		void Resume();
		void Cancel();
		void CheckProcessState();

		CancellationToken Cancellation { get; }
		bool IsPaused { get; set; }
	}
}
