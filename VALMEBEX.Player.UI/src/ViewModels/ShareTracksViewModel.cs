/*
 * Drives the share flow for one track. Process creates a SharingClient on first use, then either
 * reuses a link the client already holds or asks it for a new one keyed by the track's YouTube id.
 * OpenShareLink opens the link in the browser and records a statistics event. The client reports
 * back through its PropertyChanged and ErrorOccurred events, which set the IsBusy, IsError and
 * IsDone flags the view binds to. TryAgainCommand runs Process again after an error, and
 * Deinitialize detaches the handlers that Process attached.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.SCollector;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Sharing;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.YoutubeContentSearcher;
using System.Linq;

namespace VALMEBEX.Player.UI.ViewModels
{
	public class ShareTracksViewModel : UiSyncedViewModel
	{
		private IApplicationContext _applicationContext;

		private readonly Track _track;

		private const string ShareLinkBase = "http://www.share-site.example/share/";

		/// <summary>
		/// Added to every link opened in the browser, but not to the stored SharingLink.
		/// </summary>
		private const string ShareLinkEnding = "&share";

		private const string SharedTrackLinkBase = "http://www.share-site.example/?id=";

		private bool _isBusy;

		private bool _isError;

		private bool _isDone;

		private string _sharingLink;

		/// <summary>
		/// Created on the first Process call and then kept, so later calls reuse a link the client
		/// already has.
		/// </summary>
		private SharingClient _sharingClient;

		private DelegateCommand _tryAgainCommand;

		public ShareTracksViewModel(IApplicationContext applicationContext, Track track)
			: base(applicationContext.GlobalContext.MainDispatcher)
		{
			_applicationContext = applicationContext;
			_track = track;
		}

		public string SharingLink
		{
			get
			{
				return _sharingLink;
			}
			private set
			{
				if (value == _sharingLink)
				{
					return;
				}
				_sharingLink = value;
				NotifyPropertyChanged("SharingLink");
			}
		}

		public bool IsBusy
		{
			get
			{
				return _isBusy;
			}
			set
			{
				if (value == _isBusy)
				{
					return;
				}
				_isBusy = value;
				NotifyPropertyChanged("IsBusy");
			}
		}

		public bool IsError
		{
			get
			{
				return _isError;
			}
			set
			{
				if (value == _isError)
				{
					return;
				}
				_isError = value;
				NotifyPropertyChanged("IsError");
			}
		}

		public bool IsDone
		{
			get
			{
				return _isDone;
			}
			set
			{
				if (value == _isDone)
				{
					return;
				}
				_isDone = value;
				NotifyPropertyChanged("IsDone");
			}
		}

		public ICommand TryAgainCommand
		{
			get
			{
				return _tryAgainCommand ?? (_tryAgainCommand = new DelegateCommand(TryAgainCommandExecute));
			}
		}

		private void TryAgainCommandExecute()
		{
			// A retry is accepted only after an error and while no request is running; the error
			// handler clears IsBusy, so this check passes once a request has failed.
			if (IsBusy || !IsError)
			{
				return;
			}
			IsError = false;
			Process();
		}

		public void Process()
		{
			IsBusy = true;
			IsDone = false;
			if (null == _sharingClient)
			{
				_sharingClient = new SharingClient(ShareLinkBase);
			}
			// A link is already held, so it is opened at once, with no new subscription and no new
			// request.
			if (!string.IsNullOrEmpty(_sharingClient.SharingLink))
			{
				OpenShareLink(_sharingClient.SharingLink);
				return;
			}
			// A retry on the kept client detaches the handlers of the failed request first, so each
			// is attached once.
			_sharingClient.PropertyChanged -= OnSharingClientPropertyChanged;
			_sharingClient.ErrorOccurred -= OnSharingClientErrorOccurred;
			_sharingClient.PropertyChanged += OnSharingClientPropertyChanged;
			_sharingClient.ErrorOccurred += OnSharingClientErrorOccurred;
			// Only the first YouTube content entry is used; a track without one still requests a
			// link, with a null id.
			var youtubeContentInfo = _track.ContentInfos.FirstOrDefault(x => x is YoutubeContentInfo) as YoutubeContentInfo;
			if (null == youtubeContentInfo)
			{
				_sharingClient.UpdateSharingLink(_track, null);
				return;
			}
			// Removes the watch path from the first entry's URL, e.g. /watch?v=abc becomes abc.
			var youtubeHash = youtubeContentInfo.YoutubeEntries[0].Url.Replace("/watch?v=", string.Empty);
			_sharingClient.UpdateSharingLink(_track, youtubeHash);
		}

		public void Deinitialize()
		{
			_sharingClient.PropertyChanged -= OnSharingClientPropertyChanged;
			_sharingClient.ErrorOccurred -= OnSharingClientErrorOccurred;
		}

		private void OnSharingClientErrorOccurred(object sender, ErrorEventArgs e)
		{
			IsBusy = false;
			IsError = true;
		}

		private void OnSharingClientPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Other property changes and empty links are ignored, so the browser opens only when a
			// non-empty link arrives.
			if (e.PropertyName == "SharingLink")
			{
				var sharingClient = sender as SharingClient;
				if (null != sharingClient && !string.IsNullOrEmpty(sharingClient.SharingLink))
				{
					// Set before the link is opened, because OpenShareLink takes the statistics id
					// from this property.
					SharingLink = sharingClient.SharingLink;
					OpenShareLink(sharingClient.SharingLink);
				}
			}
		}

		private void OpenShareLink(string url)
		{
			System.Diagnostics.Process.Start(url + ShareLinkEnding);
			var trackId = SharingLink.Replace(SharedTrackLinkBase, string.Empty);
			_applicationContext.StatisticsContext.Collector.CollectEvent(EventType.ShareTrack, trackId);
			IsDone = true;
		}
	}
}
