/*
 * Picks tracks from an IPlaylist in random order without repeats, keeping a history of tracks
 * already reached in the order they were reached. Setting CurrentTrack records the new track in
 * that history first. GetNextTrack then draws only from tracks not yet in the history, and
 * GetPreviousTrack steps backward through it. Removing or resetting playlist tracks prunes the
 * history, and WipePlaybackHistory clears it outright. HasNextTrack, HasPreviousTrack and
 * IsCurrentTrackLast are cached flags that raise PropertyChanged only when their value changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using VALMEBEX.Player.Logic.Mobile.Models;
using VALMEBEX.Player.Logic.Playback.Base;

namespace VALMEBEX.Player.Logic
{
    public class ShuffledPlaylistIterator : IShuffledPlaylistIterator
    {
        private IPlaylist _playlist;

        /// <summary>
        /// Holds tracks reached so far, each once, in play order; AppendTrackToHistory moves a
        /// track that is reached again to the end.
        /// </summary>
        private IList<Models.Track> _listenedHistoryPlaylist;

        private Models.Track _currentTrack;

        private bool _hasNextTrack;
        private bool _hasPreviousTrack;
        private bool _isCurrentTrackLast;

        private IRandomProvider _randomProvider = new RandomProvider();

        public ShuffledPlaylistIterator(IPlaylist playlist)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }
            _playlist = playlist;
            _listenedHistoryPlaylist = new List<Models.Track>();
            _playlist.Tracks.CollectionChanged += OnTracksCollectionChanged;
            UpdateHasNextPrevious();
        }

        public Models.Track GetNextTrack()
        {
            if (!HasNextTrack)
            {
                return null;
            }

            // With nothing playing yet, any track of the whole playlist may come first.
            if (CurrentTrack == null)
            {
                if (_playlist.Tracks.Count > 0)
                {
                    //return a random track from the playlist
                    var randomTrackIndex = _randomProvider.Next(_playlist.Tracks.Count);
                    // The value Next returns for a count is used directly as an index into that
                    // many tracks.
                    return _playlist.Tracks.ElementAt(randomTrackIndex);
                }
                return null;
            }


            // The query is lazy: Count and ElementAt each re-run it and see the same filtered
            // order as long as the playlist and history do not change in between. For playlist
            // [A,B,C,D] and history [B,D], the unplayed tracks are [A,C], and Next(2) returning 1
            // picks C.
            var notListenedTracks = _playlist.Tracks.Where(x => !_listenedHistoryPlaylist.Contains(x));
            var countNotListenedTracks = notListenedTracks.Count();

            //if all tracks have been played, return the first track from played playlist
            if (countNotListenedTracks == 0)
            {
                // Once every track has been played, the round starts over with the oldest history
                // entry: history [C,A,B] yields C.
                if (_listenedHistoryPlaylist.Count > 0)
                {
                    return _listenedHistoryPlaylist.FirstOrDefault();
                }
                return null;
            }

            var nextIndex = _randomProvider.Next(countNotListenedTracks);
            return notListenedTracks.ElementAt(nextIndex);
        }

        public Models.Track GetPreviousTrack()
        {
            if (!HasPreviousTrack)
            {
                return null;
            }

            if (CurrentTrack == null)
            {
                // With no current track, stepping back starts from the playlist's last track.
                return _playlist.Tracks.LastOrDefault();
            }
            if (_listenedHistoryPlaylist.Count > 0)
            {
                // For history [A,B,C], current B gives A, while current A (index 0) or a track
                // missing from the history gives C.
                var currentTrackIndex = _listenedHistoryPlaylist.IndexOf(CurrentTrack);
                if (currentTrackIndex <= 0)
                {
                    return _listenedHistoryPlaylist.LastOrDefault();
                }
                return _listenedHistoryPlaylist[currentTrackIndex - 1];
            }
            return null;
        }

        public bool HasNextTrack
        {
            get
            {
                return _hasNextTrack;
            }

            private set
            {
                if (_hasNextTrack == value)
                {
                    return;
                }
                _hasNextTrack = value;
                NotifyPropertyChanged("HasNextTrack");
            }
        }

        public bool HasPreviousTrack
        {
            get
            {
                return _hasPreviousTrack;
            }

            private set
            {
                if (_hasPreviousTrack == value)
                {
                    return;
                }
                _hasPreviousTrack = value;
                NotifyPropertyChanged("HasPreviousTrack");
            }
        }

        public Models.Track CurrentTrack
        {
            get { return _currentTrack; }
            set
            {
                if (ReferenceEquals(_currentTrack, value))
                {
                    return;
                }
                // Must run before _currentTrack is replaced, because AppendTrackToHistory reads
                // _currentTrack as the track being left.
                AppendTrackToHistory(value);
                _currentTrack = value;
                UpdateHasNextPrevious();
                UpdateIsCurrentTrackLast();
                NotifyPropertyChanged("CurrentTrack");
            }
        }
        public bool IsCurrentTrackLast
        {
            get { return _isCurrentTrackLast; }
            private set
            {
                if (_isCurrentTrackLast == value)
                {
                    return;
                }
                _isCurrentTrackLast = value;
                NotifyPropertyChanged("IsCurrentTrackLast");
            }
        }

        public void WipePlaybackHistory()
        {
            // CurrentTrack itself is kept; only IsCurrentTrackLast is recomputed here.
            _listenedHistoryPlaylist.Clear();
            UpdateIsCurrentTrackLast();
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void OnTracksCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // A reset replaces the whole collection, so no history entry can still be valid.
            if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                _listenedHistoryPlaylist.Clear();
            }
            if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                // Each Remove event drops only the first history entry that is no longer in the
                // playlist. The break also ends the foreach right after the list is modified,
                // which would otherwise throw on the next step.
                foreach (var historyTrack in _listenedHistoryPlaylist)
                {
                    //remove first track not present in the playlist
                    if (!_playlist.Tracks.Contains(historyTrack))
                    {
                        _listenedHistoryPlaylist.Remove(historyTrack);
                        break;
                    }
                }
            }
            UpdateHasNextPrevious();
            UpdateIsCurrentTrackLast();
        }

        private void UpdateHasNextPrevious()
        {
            if (_playlist.Tracks.Count > 0)
            {
                HasNextTrack = true;
                // Stepping back needs at least two history entries: the current track and one
                // before it.
                if (_listenedHistoryPlaylist.Count > 1)
                {
                    HasPreviousTrack = true;
                    return;
                }
                HasPreviousTrack = false;
                return;
            }
            HasNextTrack = false;
            HasPreviousTrack = false;
        }

        private void AppendTrackToHistory(Models.Track track)
        {
            //brand new track appears
            //might be just repeat, so lets handle it like this
            if (_listenedHistoryPlaylist.Contains(track) == false)
            {
                // A null track is never recorded, so clearing CurrentTrack leaves the history
                // unchanged.
                if (track != null)
                {
                    _listenedHistoryPlaylist.Add(track);
                }
            }
            else //user has skipped back and again to next track
            {
                // The track was reached before, so the history is reordered instead of growing.
                var currentTrackIndex = _listenedHistoryPlaylist.IndexOf(_currentTrack);
                //current track exists in history playlist
                if (currentTrackIndex >= 0)
                {
                    //seems like we just skipped to previous track 
                    //and want to skip NEXT back to the same track (not really skipping back)
                    if (ReferenceEquals(_listenedHistoryPlaylist.ElementAtOrDefault(currentTrackIndex - 1), track))
                    {
                        // Going back from the newest entry truncates the history: with history
                        // [A,B,C] and C current, moving to B removes C, giving [A,B], so C counts
                        // as unplayed again.
                        _listenedHistoryPlaylist.RemoveAt(currentTrackIndex);
                    }
                    else if (track != null)
                    {
                        //move track to the end of the list
                        //so it would be played later again
                        _listenedHistoryPlaylist.Remove(track);
                        _listenedHistoryPlaylist.Add(track);
                    }
                }
            }
            
            UpdateIsCurrentTrackLast();
        }

        private void UpdateIsCurrentTrackLast()
        {
            if (_playlist == null || _playlist.Tracks.Count == 0)
            {
                IsCurrentTrackLast = false;
                return;
            }
            // True once the history is as long as the playlist, as with history [A,C,B] for three
            // tracks, meaning every track has been reached.
            IsCurrentTrackLast = (_listenedHistoryPlaylist.Count == _playlist.Tracks.Count);
        }

        private void NotifyPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
