/*
 * One track row of an album: the track with the words to highlight in it, and the row's download
 * and playback view models.
 */
using System.Collections.Generic;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class TrackViewModel : UiSyncedViewModel
    {
        private IEnumerable<string> _wordsToHighlight;

        public TrackViewModel(IApplicationContext applicationContext, Track track)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            Track = track;
            TrackDownloadViewModel = new TrackDownloadViewModel(applicationContext, track);
            TrackPlaybackViewModel = new TrackPlaybackViewModel(applicationContext, track);
        }

        public Track Track { get; private set; }

        public TrackDownloadViewModel TrackDownloadViewModel { get; private set; }

        public TrackPlaybackViewModel TrackPlaybackViewModel { get; private set; }

        public IEnumerable<string> WordsToHighlight
        {
            get { return _wordsToHighlight; }
            set
            {
                _wordsToHighlight = value;
                NotifyPropertyChanged("WordsToHighlight");
            }
        }
    }
}
