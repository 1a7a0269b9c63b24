/*
 * Extends the observable track with local-copy details: a playback path, file extension, source,
 * download info and size, plus a URI and file name built from the artist and track names.
 */
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Infrastructure;

namespace VALMEBEX.Player.InfoSearch.Models
{
    public class LocalTrack : Track, ILocalTrack
    {
        public LocalTrack()
        {
        }

        /// <summary>
        /// Copies only these six entry fields, and only through the base setters; duration, album
        /// name and album year keep their defaults.
        /// </summary>
        public LocalTrack(ITrackEntry trackEntry)
        {
            ArtistName = trackEntry.ArtistName;
            TrackName = trackEntry.TrackName;
            CoverUrl = trackEntry.CoverUrl;
            DownloadInfo = trackEntry.DownloadInfo;
            Source = trackEntry.TrackSource;
            TotalBytes = trackEntry.TotalBytes;
        }

        public string PlaybackPath { get; set; }
        public string Extension { get; set; }
        public LocalTrackSource Source { get; set; }

        public string Uri
        {
            get
            {
                return string.Format("localtrack://{0}{1}", ArtistName, TrackName);
            }
        }

        public string FileName
        {
            get
            {
                // Artist "A", track "B" and extension "mp3" give "A - B.mp3"; a null extension
                // concatenates as empty, leaving "A - B.".
                return this.ArtistName + " - " + this.TrackName + '.' + this.Extension;
            }
        }

        public string DownloadInfo { get; set; }

        public long TotalBytes { get; set; }
    }
}
