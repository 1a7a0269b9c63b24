/*
 * Describes one search result: its rank, size and duration, the standard entry it was matched for,
 * and the candidate video entries. The downloader hands the entry and candidates to the selector.
 */
using System;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
    public class YoutubeContentInfo : IContentInfo, INotifyPropertyChanged, IPlaybackUrlProvider
    {
        public YoutubeContentInfo(object providerId, double rank, long size, TimeSpan duration, IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeEntries)
        {
            ProviderId = providerId;
            Rank = rank;
            Size = size;
            Duration = duration;
            StandardEntry = standardEntry;
            YoutubeEntries = youtubeEntries;
        }

        public object ProviderId { get; private set; }

        public double Rank { get; private set; }

        public long Size { get; private set; }

        public TimeSpan Duration { get; private set; }

        public IStandardEntry StandardEntry { get; private set; }

        public YoutubeVideoEntry[] YoutubeEntries { get; private set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Uses the first candidate only. First throws InvalidOperationException when
        /// YoutubeEntries is empty.
        /// </summary>
        public string PlaybackUrl
        {
            get
            {
                return YoutubeEntries.First().PlaybackUrl;
            }
        }
    }
}
