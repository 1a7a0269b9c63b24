using System.Collections.Generic;

namespace VALMEBEX.Player.AudioExtractor.Youtube.Special
{
    public static class UnsupportedYoutubeQualities
    {
        // flv and 3gp streams
        public static readonly HashSet<int> Entries = new HashSet<int> { 5, 6, 13, 17, 34, 35, 36 };
    }
}
