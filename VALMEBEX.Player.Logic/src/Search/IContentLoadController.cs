/*
 * Declares a queue of tracks whose content info is loaded. Tracks can be enqueued, optionally at
 * highest priority, removed, cleared or all cancelled. Events report loaded content info, dequeued
 * tracks and loading errors per track.
 */
namespace VALMEBEX.Player.Logic.Search
{
    using System;
    using System.Collections.Generic;

    using VALMEBEX.Player.PluginCommons;

    public interface IContentLoadController
    {
        bool IsEnabled { get; }
        IEnumerable<ITrack> TracksQueue { get; }
        bool KeepSingleHighestPriorityTrack { get; set; }
        void Enqueue(ITrack track, bool highestPriority = false);
        void Remove(ITrack track);
        void Clear();
        void CancellAll();


        event GenericEventHandler<ITrack, IEnumerable<IContentInfo>> ContentInfoLoaded;
        event GenericEventHandler<ITrack> TrackDequeued;
        event GenericEventHandler<ITrack, Exception> TrackLoadingErrorOccurred;
    }
}
