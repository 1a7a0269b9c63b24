/*
 * Carries the artist, album name and tracks that are passed to a searcher's Initialize.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Search.Requests
{
    public class AlbumSearchRequest : SearchRequest
    {
        public String Album { get; set; }
        public String Artist { get; set; }
        public IEnumerable<ITrack> Tracks { get; set; }
    }
}
