/*
 * Routes a request for a local audio copy to one of two providers based on the entry's runtime
 * type, and republishes download progress as its own Progress. Progress events from the chunks
 * downloader and from the video provider feed the same value, so it shows whichever reported last.
 * The other provider passed to the constructor is not subscribed to.
 */
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public class TrackProvider : ITrackProvider, INotifyPropertyChanged
	{
		#region Private fields

		private ItunesTrackProvider _itunesTrackProvider;
		private YoutubeTrackProvider _youtubeTrackProvider;
		private double _progress;
		private IChunksDownloader _chunksDownloader;

		#endregion

		#region Public constructor

		/// <summary>
		/// chunksDownloader and youtubeTrackProvider are subscribed to right away, so passing null
		/// for either throws NullReferenceException here.
		/// </summary>
		public TrackProvider(IChunksDownloader chunksDownloader, YoutubeTrackProvider youtubeTrackProvider, ItunesTrackProvider itunesTrackProvider)
		{
			_itunesTrackProvider = itunesTrackProvider;

			_chunksDownloader = chunksDownloader;
			_chunksDownloader.PropertyChanged += OnChunksDownloaderPropertyChanged;

			_youtubeTrackProvider = youtubeTrackProvider;
			_youtubeTrackProvider.PropertyChanged += OnYoutubeTrackProviderPropertyChanged;
		}
		
		void OnChunksDownloaderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null)
				return;

			if (e.PropertyName == "Progress")
				Progress = (sender as IChunksDownloader).Progress;
		}

		#endregion

		#region Public properties

		public double Progress
		{
			get
			{
				return _progress;
			}
			private set
			{
				// Equal values raise no event, so a relayed value that has not changed is not
				// announced again.
				if (_progress == value)
					return;
				_progress = value;
				OnPropertyChanged("Progress");
			}
		}

		#endregion

		#region Public methods

		public LocalEntry ObtainTrack(IEntry entry)
		{
			LocalEntry localEntry = null;

			// PHASE 1: Select a strategy to obtain track local copy
			if (entry is ItunesStandardEntry)
			{
				localEntry = _itunesTrackProvider.ObtainTrack(entry);
			}
			else if (entry is YoutubeVideoEntry)
			{
				localEntry = _youtubeTrackProvider.ObtainTrack(entry);
			}

			// Any other entry type, including null, falls through and returns null.
			return localEntry;
		}
		
		#endregion

		#region INotifyPropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		void OnYoutubeTrackProviderPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null)
				return;

			if (e.PropertyName == "Progress")
				Progress = (sender as YoutubeTrackProvider).Progress;
		}

		void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}

		#endregion
	}
}
