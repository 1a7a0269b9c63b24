/*
 * Holds stream details in public fields, all starting as null; it has no methods or checks.
 */
using System;

[assembly: System.Reflection.AssemblyVersion("1.0.0.0")]

namespace VALMEBEX.Player.AudioExtractor
{
    public class YouTubeEntry
    {
        public string Url = null;

        public string Quality = null;

        public string FallbackHost = null;

        public string Type = null;

        public string Itag = null;

        public string Sig = null;

        public string Bitrate = null;

        /// <summary>
        /// Nullable, so an unset stream type reads as null rather than zero.
        /// </summary>
        public int? StreamType = null;
    }
}
