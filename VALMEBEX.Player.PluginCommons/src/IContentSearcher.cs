/*
 * Looks up playable content for one track. Completed hands back the searcher, the track and the
 * content found, and ErrorOccured hands back the exception with the track.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.Player.PluginCommons
{
    public interface IContentSearcher
    {
        void Start(ITrack track);
        void Stop();

        bool IsSearching { get; }

        event GenericEventHandler<IContentSearcher, ITrack, IEnumerable<IContentInfo>> Completed;
        event EventHandler Cancelled;
        event GenericEventHandler<IContentSearcher, Exception, ITrack> ErrorOccured;
    }
}
