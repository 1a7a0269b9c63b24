/*
 * Picks the first search result as the match without comparing it to the reference entry. It marks
 * that result as chosen by the first-record rule and attaches the local track obtained for it from
 * the track provider.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;

namespace VALMEBEX.Player.YoutubeContentSearcher {

	public class FirstTrackSelector : ISelector, INotifyPropertyChanged {

		private int _entriesAnalyzed;
		private ITrackProvider _trackProvider;
		private IProcessingContext _processingContext;

		public FirstTrackSelector (ITrackProvider trackProvider, IProcessingContext processingContext) {
			_trackProvider = trackProvider;
			_processingContext = processingContext;
		}

		public YoutubeVideoEntry Select (IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries) {
			// A null array and an empty array both throw ArgumentNullException; standardEntry is
			// not read.
			if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0) {
				throw new ArgumentNullException ("youtubeVideoEntries");
			}
			// The entry is changed in place, so the caller's array element carries the selector
			// info and local track as well as the returned value.
			youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.YoutubeFirstRecord;
			youtubeVideoEntries[0].LocalEntry = _trackProvider.ObtainTrack (youtubeVideoEntries[0]);
			return youtubeVideoEntries[0];
		}

		public int EntriesAnalyzed {
			get { return _entriesAnalyzed; }
			// PropertyChanged is raised only when the value actually changes.
			private set {
				if (_entriesAnalyzed == value)
					return;
				_entriesAnalyzed = value;
				OnPropertyChanged ("EntriesAnalyzed");
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		private void OnPropertyChanged (string fieldName) {
			if (PropertyChanged != null) {
				PropertyChanged (this, new PropertyChangedEventArgs (fieldName));
			}
		}
	}
}
