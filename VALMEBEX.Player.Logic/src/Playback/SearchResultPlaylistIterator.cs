/*
 * Walks the tracks of a SearchResult in album order, moving within an album and crossing to the
 * next album's first track or the previous album's last track. Initialize subscribes to the albums
 * collection and to every album's Tracks, so adding or removing albums or tracks recomputes
 * HasNextTrack and HasPreviousTrack. Setting CurrentTrack recomputes them too. GetNextTrack and
 * GetPreviousTrack only compute a track; the caller moves by assigning it to CurrentTrack.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Playback.Base;

namespace VALMEBEX.Player.Logic.Playback
{
	public class SearchResultPlaylistIterator : IPlaylistIterator
	{
		private bool _hasNextTrack;

		private bool _hasPreviousTrack;

		private Track _currentTrack;

		private SearchResult _currentSearchResult;

		public void Initialize(SearchResult searchResult)
		{
			if (searchResult == null)
				throw new ArgumentNullException("searchResult");

			// Returns early on the same instance so handlers are not attached twice.
			if (_currentSearchResult == searchResult)
				return;

			// Detaching from the old result first stops its collection changes from recomputing
			// flags for the new one.
			DetachFromAlbums();
			_currentSearchResult = searchResult;
			AttachToAlbums();

			UpdateHasNextPreviousProperties();
		}

		public bool HasNextTrack
		{
			get
			{
				return _hasNextTrack;
			}
			set
			{
				IsCurrentTrackLast = !value;
				if (_hasNextTrack == value)
					return;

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
			set
			{
				if (_hasPreviousTrack == value)
					return;

				_hasPreviousTrack = value;
				NotifyPropertyChanged("HasPreviousTrack");
			}
		}

		public Track CurrentTrack
		{
			get
			{
				return _currentTrack;
			}
			set
			{
				if (_currentTrack == value)
					return;

				_currentTrack = value;

				// The flags are updated before CurrentTrack is announced, so listeners of that
				// notification see the new track's flags.
				UpdateHasNextPreviousProperties();

				NotifyPropertyChanged("CurrentTrack");
			}
		}

		public bool IsCurrentTrackLast
		{
			get;
			private set;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// With no current track, returns the first album's first track.
		/// </summary>
		public Track GetNextTrack()
		{
			if (_currentSearchResult == null)
				return null;

			if (CurrentTrack == null)
			{
				var firstAlbum = _currentSearchResult.Albums.FirstOrDefault();
				if (firstAlbum != null)
					return firstAlbum.Tracks.FirstOrDefault();

				return null;
			}

			// The album must both contain the track and be its Album; a track not found this way
			// yields null.
			var album = _currentSearchResult.Albums.FirstOrDefault(a => a.Tracks.Contains(CurrentTrack) && a == CurrentTrack.Album);
			if (album == null)
				return null;

			var trackIndex = album.Tracks.IndexOf(CurrentTrack);
			// Example: at index 2 of a 3-track album, trackIndex becomes 3, which is not below
			// Count. The next album's first track is returned, or null after the last album.
			if (album.Tracks.Count > (trackIndex += 1))
				return album.Tracks[trackIndex];

			var albumIndex = _currentSearchResult.Albums.IndexOf(album);
			if (_currentSearchResult.Albums.Count > (albumIndex += 1))
				return _currentSearchResult.Albums[albumIndex].Tracks.FirstOrDefault();

			return null;
		}
		public Track GetPreviousTrack()
		{
			if (_currentSearchResult == null)
				return null;

			if (CurrentTrack == null)
			{
				var firstAlbum = _currentSearchResult.Albums.FirstOrDefault();
				if (firstAlbum != null)
					return firstAlbum.Tracks.FirstOrDefault();

				return null;
			}

			var album = _currentSearchResult.Albums.FirstOrDefault(a => a.Tracks.Contains(CurrentTrack) && a == CurrentTrack.Album);
			if (album == null)
				return null;

			var trackIndex = album.Tracks.IndexOf(CurrentTrack);
			// At index 0, trackIndex becomes -1, so the previous album's last track is returned,
			// or null in the first album.
			if ((trackIndex -= 1) >= 0)
				return album.Tracks[trackIndex];

			var albumIndex = _currentSearchResult.Albums.IndexOf(album);
			if ((albumIndex -= 1) >= 0)
				return _currentSearchResult.Albums[albumIndex].Tracks.LastOrDefault();

			return null;
		}

		protected virtual void NotifyPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Uses the same album lookup as the Get methods and sets the flags through their setters,
		/// so PropertyChanged fires only for values that change.
		/// </summary>
		private void UpdateHasNextPreviousProperties()
		{
			Album currentAlbum = null;
			if (_currentSearchResult != null)
				currentAlbum = _currentSearchResult.Albums.FirstOrDefault(a => a.Tracks.Contains(CurrentTrack) && a == CurrentTrack.Album);

			if (currentAlbum != null)
			{
				var currentTrackIndex = currentAlbum.Tracks.IndexOf(CurrentTrack);
				if (currentAlbum.Tracks.Count >= (currentTrackIndex + 1))
				{
					var albumIndex = _currentSearchResult.Albums.IndexOf(currentAlbum);
					// Example: with two albums and the current track at index 1 of the second
					// album, which has two tracks, both 2 > 2 tests fail and HasNextTrack becomes
					// false.
					if (currentAlbum.Tracks.Count > (currentTrackIndex + 1) || _currentSearchResult.Albums.Count > (albumIndex += 1))
						HasNextTrack = true;
					else
						HasNextTrack = false;
				}
				else
				{
					var albumIndex = _currentSearchResult.Albums.IndexOf(currentAlbum);
					if (_currentSearchResult.Albums.Count > (albumIndex += 1))
					{
						var currentAlbumIndex = _currentSearchResult.Albums.IndexOf(currentAlbum);
						if (_currentSearchResult.Albums.Count > (currentAlbumIndex += 1))
							HasNextTrack = true;
						else
							HasNextTrack = false;
					}
				}

				var trackIndex = currentAlbum.Tracks.IndexOf(CurrentTrack);
				if ((trackIndex -= 1) >= 0)
					HasPreviousTrack = true;
				else
				{
					var albumIndex = _currentSearchResult.Albums.IndexOf(currentAlbum);
					if ((albumIndex -= 1) >= 0)
						HasPreviousTrack = true;
					else
						HasPreviousTrack = false;
				}
			}
			else
			{
				// No search result, no current track, or a track not found in any album clears
				// both flags.
				HasNextTrack = false;
				HasPreviousTrack = false;
			}
		}

		/// <summary>
		/// Added albums get a Tracks subscription and removed albums lose theirs; the flags are
		/// then recomputed.
		/// </summary>
		private void OnSearchResultAlbumsChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			if (args.Action == NotifyCollectionChangedAction.Add)
			{
				foreach (Album album in args.NewItems)
					AttachToAlbum(album);
			}
			else if (args.Action == NotifyCollectionChangedAction.Remove)
			{
				foreach (Album album in args.OldItems)
					DetachFromAlbum(album);
			}

			UpdateHasNextPreviousProperties();
		}

		private void OnAlbumTracksChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			UpdateHasNextPreviousProperties();
		}

		private void AttachToAlbums()
		{
			if (_currentSearchResult == null)
				return;

			_currentSearchResult.Albums.CollectionChanged += OnSearchResultAlbumsChanged;
			foreach (var album in _currentSearchResult.Albums)
				AttachToAlbum(album);
		}

		private void DetachFromAlbums()
		{
			if (_currentSearchResult == null)
				return;

			_currentSearchResult.Albums.CollectionChanged -= OnSearchResultAlbumsChanged;
			foreach (var album in _currentSearchResult.Albums)
				DetachFromAlbum(album);
		}

		private void AttachToAlbum(Album album)
		{
			if (album == null)
				return;

			album.Tracks.CollectionChanged += OnAlbumTracksChanged;
		}

		private void DetachFromAlbum(Album album)
		{
			if (album == null)
				return;

			album.Tracks.CollectionChanged -= OnAlbumTracksChanged;
		}
	}
}
