/*
 * Exposes the current audio-only flag and the events raised when it switches on or off.
 */
using System;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface IAudioOnlyModeChangeNotifier
	{
		event Action AudioOnlyModeEnabled;
		event Action AudioOnlyModeDisabled;
		bool IsAudioOnlyMode { get; }
	}
}
