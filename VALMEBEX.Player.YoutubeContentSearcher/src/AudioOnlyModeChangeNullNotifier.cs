/*
 * Satisfies IAudioOnlyModeChangeNotifier with a mode flag that nothing here sets, so it stays
 * false, and with events that nothing here raises.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
    using System;

    public class AudioOnlyModeChangeNullNotifier : IAudioOnlyModeChangeNotifier
    {
        public bool IsAudioOnlyMode { get; private set; }

        public event Action AudioOnlyModeEnabled;

        public event Action AudioOnlyModeDisabled;
    }
}
