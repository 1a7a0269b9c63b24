/*
 * Describes the playable stream for one found track: the caller gives its address and byte size,
 * its length is read from the track, which must not be null, and the source name and rank of 1
 * never change.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.YoutubeInfoSearcher
{
    public class YoutubeTrackContentInfo : IContentInfo, IPlaybackUrlProvider
    {
        public YoutubeTrackContentInfo(YoutubeTrack track, string playbackUrl, long size)
        {
            PlaybackUrl = playbackUrl;
            Duration = track.Duration;
            Size = size;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public object ProviderId { get { return "YoutubeDirectSearch"; } }
        public double Rank { get { return 1; } }
        public long Size { get; private set; }
        public TimeSpan Duration { get; private set; }
        public string PlaybackUrl { get; private set; }
    }
}
