/*
 * Cancellable task that fills in metadata for the YoutubeUrlTrack assigned to Track.
 */
using VALMEBEX.Player.Logic.Threading.AsyncTasks;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public interface IYoutubeUrlTrackInfoProvider : ICancellableTask
	{
		YoutubeUrlTrack Track { get; set; }
	}
}
