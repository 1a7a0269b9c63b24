/*
 * Presents one search result as album view models and mirrors later changes to the result's Albums
 * collection. Added albums receive the shared highlight words and are watched so that choosing a
 * track in one album clears the selection in every other. Creating it also points the search
 * context's cover validator at this result and enables it, and a global SearchTabChangeRequested
 * message turns the validator off. CanContinueSearch starts false and becomes true once albums
 * arrive in a non-history search.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows.Threading;
using System.Linq;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Enums;
using VALMEBEX.Player.Logic.Covers;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class SearchResultViewModel : UiSyncedViewModel
    {
        #region private fields

        private ObservableCollection<AlbumViewModel> _albumViewModels;
        private ObservableCollection<String> _wordsToHighlight;

        private IApplicationContext _applicationContext;
        private Dispatcher _globalDispatcher;
        private SearchResult _searchResult;
        private TrackViewModel _selectedTrack;
        private Boolean _isHistorySearch;

        private Boolean _canContinueSearch;
        private Boolean _isNeedContinueSearching;

        private IAlbumCoverValidator _coverValidator;

        #endregion

        #region constructor

        public SearchResultViewModel(
            IApplicationContext applicationContext,
            SearchResult searchResult,
            ObservableCollection<String> wordsToHighlight,
            Boolean isHistorySearch = false)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (applicationContext == null)
            {
                throw new ArgumentNullException("applicationContext");
            }
            _applicationContext = applicationContext;
            if (_applicationContext.GlobalContext.MainDispatcher == null)
            {
                throw new NullReferenceException("GlobalContext.MainDispatcher");
            }
            _globalDispatcher = _applicationContext.GlobalContext.MainDispatcher;
            if (searchResult == null)
            {
                throw new ArgumentNullException("searchResult");
            }
            _searchResult = searchResult;
            if (_searchResult.Albums == null)
            {
                throw new NullReferenceException("searchResult.Albums is null");
            }
            _albumViewModels = new ObservableCollection<AlbumViewModel>();
            // A null list becomes an empty one; the same collection instance is shared by every
            // album view model.
            _wordsToHighlight = wordsToHighlight ?? new ObservableCollection<String>();
            // Albums present at construction are wrapped immediately with false as the third
            // argument and watched like those added later through OnAlbumsCollectionChanged.
            foreach (Album album in _searchResult.Albums)
            {
                AlbumViewModel albumViewModel = new AlbumViewModel(applicationContext, album, false);
                albumViewModel.WordsToHighlight = _wordsToHighlight;
                albumViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                Albums.Add(albumViewModel);
            }
            _isHistorySearch = isHistorySearch;
            _searchResult.Albums.CollectionChanged += OnAlbumsCollectionChanged;

            // The validator comes from the search context rather than being created here, so
            // assigning SearchResult retargets whatever validator the context holds.
            _coverValidator = _applicationContext.SearchContext.CoverValidator;
            _coverValidator.SearchResult = _searchResult;
            _coverValidator.IsEnabled = true;
            // Whenever SearchTabChangeRequested is published through the mediator,
            // StopCoverValidation disables the validator.
            Mediator<ApplicationGlobalMessage>.Instance.Register(StopCoverValidation, ApplicationGlobalMessage.SearchTabChangeRequested);

            CanContinueSearch = false;
        }

        #endregion

        #region public methods

        public ObservableCollection<AlbumViewModel> Albums
        {
            get { return _albumViewModels; }
            set
            {
                if (_albumViewModels == value) { return; }
                _albumViewModels = value;
                NotifyPropertyChanged("Albums");
            }
        }

        public Boolean CanContinueSearch
        {
            get { return _canContinueSearch; }
            set
            {
                if (_canContinueSearch == value) { return; }
                _canContinueSearch = value;
                NotifyPropertyChanged("CanContinueSearch");
            }
        }

        public Boolean IsNeedContinueSearching
        {
            get { return _isNeedContinueSearching; }
            set
            {
                if (_isNeedContinueSearching == value) { return; }
                _isNeedContinueSearching = value;
                NotifyPropertyChanged("IsNeedContinueSearching");
            }
        }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                if (_selectedTrack == value) { return; }
                _selectedTrack = value;
                NotifyPropertyChanged("SelectedTrack");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Only Add and Remove are handled, and changes reach Albums through the main dispatcher
        /// captured in the constructor. Each added album gets a new view model that takes
        /// _isHistorySearch as its third argument, and in a non-history search every addition sets
        /// CanContinueSearch.
        /// </summary>
        private void OnAlbumsCollectionChanged(Object sender, NotifyCollectionChangedEventArgs e)
        {
            if (sender == null) { return; }
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (Album newItem in e.NewItems)
                    {
                        AlbumViewModel newItemViewModel = new AlbumViewModel(
                            _applicationContext,
                            newItem,
                            _isHistorySearch);
                        newItemViewModel.WordsToHighlight = _wordsToHighlight;
                        newItemViewModel.PropertyChanged += OnAlbumViewModelPropertyChanged;
                        Albums.SyncAdd(_globalDispatcher, newItemViewModel);
                        if (Albums.Count >= 0 && !_isHistorySearch)
                        {
                            CanContinueSearch = true;
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (Album oldItem in e.OldItems)
                    {
                        // Removal finds the view model by reference to its album model and skips
                        // albums that have none here; the handler is detached before the view
                        // model is removed.
                        AlbumViewModel forRemove = Albums.FirstOrDefault(a => a.AlbumModel == oldItem);
                        if (forRemove == null) { continue; }
                        forRemove.PropertyChanged -= OnAlbumViewModelPropertyChanged;
                        Albums.SyncRemove(_globalDispatcher, forRemove);
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps at most one selected track across all albums. When an album reports a non-null
        /// SelectedTrack, it becomes this view model's SelectedTrack, and every album holding a
        /// different track is set to null. Any SelectedTrack notice raised by that clearing ends at
        /// the null check, so the loop does not recurse.
        /// </summary>
        private void OnAlbumViewModelPropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "SelectedTrack")
            {
                AlbumViewModel albumViewModel = sender as AlbumViewModel;
                if (albumViewModel != null && albumViewModel.SelectedTrack != null)
                {
                    SelectedTrack = albumViewModel.SelectedTrack;
                    foreach (AlbumViewModel album in Albums)
                    {
                        if (album.SelectedTrack != SelectedTrack)
                        {
                            album.SelectedTrack = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mediator callback; the message argument is not used.
        /// </summary>
        private void StopCoverValidation(Object obj)
        {
            _coverValidator.IsEnabled = false;
        }

        #endregion
    }
}
