/*
 * Describes one playable source: its provider's id, rank, size and duration, with change notices.
 */
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IContentInfo : INotifyPropertyChanged
    {
        object ProviderId { get; }
        double Rank { get; }
        long Size { get; }
        TimeSpan Duration { get; }
    }
}
