/*
 * Stores one search result as plain auto-properties that callers set and read; no setter checks or
 * converts its value.
 */
using VALMEBEX.Player.PluginCommons;
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.ContentSearch
{
    public class ContentInfo : IContentInfo, INotifyPropertyChanged, IPlaybackUrlProvider
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int Bitrate
        {
            get;
            set;
        }

        public long Size
        {
            get;
            set;
        }

        public string PlaybackUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as object, so any value, including null, is accepted.
        /// </summary>
        public object ProviderId
        {
            get;
            set;
        }

        public ITrack Track
        {
            get;
            set;
        }

        /// <summary>
        /// No range is enforced; any double is stored as given.
        /// </summary>
        public double Rank
        {
            get;
            set;
        }

        /// <summary>
        /// Reads as TimeSpan.Zero until a value is set.
        /// </summary>
        public TimeSpan Duration
        {
            get;
            set;
        }
    }
}
