/*
 * A track's descriptive data, namely names, duration, album year and cover URL, with change
 * notices and a Clone method.
 */
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface ITrack : INotifyPropertyChanged
    {
        string TrackName { get; }
        TimeSpan Duration { get; }
        string ArtistName { get; }
        string AlbumName { get; }
        int? AlbumYear { get; }
        string CoverUrl { get; }

        ITrack Clone();
    }
}
