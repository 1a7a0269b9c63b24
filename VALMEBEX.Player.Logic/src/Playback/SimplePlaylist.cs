/*
 * Holds a playlist's tracks in an observable collection, and on each reload replaces them
 * wholesale and builds fresh iterators over the new list: a cycling sequential one and a shuffled
 * one, combined with shuffle initially off.
 */
using System.Collections.Generic;
using VALMEBEX.Player.Logic.DataStructures.Collections;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Playback.Base;
using System.Collections.ObjectModel;

namespace VALMEBEX.Player.Logic.Playback
{
  public class SimplePlaylist : IPlaylist
  {
    private ObservableRangeCollection<Track> _tracks;

    public SimplePlaylist()
    {
      _tracks = new ObservableRangeCollection<Track>();
    }

    /// <summary>
    /// ReadOnly
    /// </summary>
    public ObservableCollection<Track> Tracks
    {
      get { return _tracks; }
    }

    public PlaylistIteratorAggregator IteratorAggregator { get; protected set; }

    public void ReloadTracks(List<Track> tracks)
    {
      _tracks.Clear();
      _tracks.AddRange(tracks);

      // This class assigns IteratorAggregator only through this call, so it is null before the
      // first reload.
      ResetIterators();
    }

    protected virtual void ResetIterators()
    {
      var listIterator = new PlaylistIterator(this) {IsCycled = true};
      var randIterator = new ShuffledPlaylistIterator(this);

      IteratorAggregator = new PlaylistIteratorAggregator(listIterator, randIterator, false) { UseShuffledPlaylist = false };
    }
  }
}
