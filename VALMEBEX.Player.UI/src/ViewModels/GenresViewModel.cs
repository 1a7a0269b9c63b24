/*
 * Drives the genre browser: a fixed set of genre tabs headed by a tag tab named "#", with one tab
 * current at a time. Switching tabs deactivates the old tab and activates the new one. For genre
 * tabs, it also starts loading info through the shared genre info loader. It saves the tab name so
 * the next session reopens that tab. Raising IsNeedContinueSearching to true asks the current
 * genre tab for its next page. The two selection commands expose the chosen artist and tag through
 * ArtistName and TagName.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Search.GenreInfo;
using VALMEBEX.Player.UI.Tools;
using VALMEBEX.Player.UI.ViewModels.Abstract;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class GenresViewModel : UiSyncedViewModel
    {
        #region Fields
        /// <summary>
        /// Serves both as the tag tab's name and as the marker CurrentGenre uses to tell that tab
        /// from genre tabs, so no genre can share this name.
        /// </summary>
        private const string TagsTabName = "#";
        private ITabViewModel _currentGenreViewModel;
        /// <summary>
        /// Each entry becomes one GenreViewModel, in this order, placed after the tag tab.
        /// </summary>
        private static readonly string[] DefaultGenres = new[] { "classical", "electronic", "hip hop", "indie", "jazz", "metal", "pop", "r&b", "rock" };
        private IApplicationContext _applicationContext;
        private IGenreInfoLoader _genreInfoLoader;

        private DelegateCommand<string> _selectedArtistCommand;
        private DelegateCommand<string> _selectedTagCommand;
        
        private string _artistName;
        private string _tagName;
        
        private bool _isNeedContinueSearching;
        private bool _isTagTabActive;
        #endregion

        #region Constructor
        public GenresViewModel(IApplicationContext context)
            : base(context.GlobalContext.MainDispatcher)
        {
            if (context == null) throw new ArgumentNullException("context");

            _applicationContext = context;
            _genreInfoLoader = _applicationContext.SearchContext.GenreInfoLoader;

            Genres = new ObservableCollection<ITabViewModel>(DefaultGenres.Select(x =>
                {
                    return new GenreViewModel(_applicationContext,
                                              new Genre(x));
                }));
            // Inserting at index 0 makes the tag tab what Genres.First() returns below.
            Genres.Insert(0, new TagsViewModel(_applicationContext, TagsTabName));
            
            ITabViewModel tabViewModel = null;
            // A stored false means the tag tab has never been shown, so it is opened now and the
            // flag is set to true so this happens once. A null flag is handled like true and falls
            // through to the saved tab name.
            if (_applicationContext.GlobalContext.SystemSettings.TagTabWasShown != null
                && !_applicationContext.GlobalContext.SystemSettings.TagTabWasShown.Value)
            {
                tabViewModel = Genres.First();
                _applicationContext.GlobalContext.SystemSettings.TagTabWasShown = true;
            }
            else
            {
                // Yields null when the saved name matches no tab, for instance when nothing was
                // saved yet.
                tabViewModel = Genres.FirstOrDefault(x => x.Name == _applicationContext.GlobalContext.SystemSettings.LastShownMusicTag);
            }

            // Falls back to the tag tab at index 0.
            if (tabViewModel == null)
            {
                CurrentGenre = Genres.First();
            }
            else
            {
                CurrentGenre = tabViewModel;
            }
        }
        #endregion

        public ObservableCollection<ITabViewModel> Genres { get; private set; }

        public ITabViewModel CurrentGenre
        {
            get { return _currentGenreViewModel; }
            set
            {
                // Reselecting the same tab does nothing, so no reload is started and no settings
                // are written.
                if (ReferenceEquals(_currentGenreViewModel, value))
                {
                    return;
                }

                if (_currentGenreViewModel != null)
                {
                    _currentGenreViewModel.IsActive = false;
                }

                _currentGenreViewModel = value;
                // Computed from the name alone, and false when no tab is current.
                IsTagTabActive = _currentGenreViewModel != null && _currentGenreViewModel.Name == TagsTabName;

                if (_currentGenreViewModel != null)
                {
                    // Only non-tag tabs load info, and the cast in GetInfoForCurrentGenreValue
                    // relies on every tab not named "#" being a GenreViewModel.
                    if (_currentGenreViewModel.Name != TagsTabName)
                    {
                        GetInfoForCurrentGenreValue();
                    }

                    _currentGenreViewModel.IsActive = true;

                    // Persisted on every switch so the constructor can restore this tab next time.
                    _applicationContext.GlobalContext.SystemSettings.LastShownMusicTag = _currentGenreViewModel.Name;
                }

                NotifyPropertyChanged("CurrentGenre");
            }
        }


        public string ArtistName
        {
            get { return _artistName; }
            set
            {
                // Notifies even when the same name is set again, so selecting the same artist
                // twice still reaches listeners.
                _artistName = value;
                NotifyPropertyChanged("ArtistName");
            }
        }

        public string TagName
        {
            get { return _tagName; }
            set
            {
                _tagName = value;
                NotifyPropertyChanged("TagName");
            }
        }

        public bool IsNeedContinueSearching
        {
            get { return _isNeedContinueSearching; }
            set
            {
                if (_isNeedContinueSearching == value)
                    return;

                _isNeedContinueSearching = value;

                // Only a change to true loads a page, so the flag must be set back to false before
                // another true can request the following page. The tag tab never loads pages here.
                if (_isNeedContinueSearching && CurrentGenre is GenreViewModel)
                {
                    ((GenreViewModel)CurrentGenre).AppendNextPage();
                }

                NotifyPropertyChanged("IsNeedContinueSearching");
            }
        }

        public bool IsTagTabActive
        {
            get { return _isTagTabActive; }
            set
            {
                _isTagTabActive = value;
                NotifyPropertyChanged("IsTagTabActive");
            }
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand SelectedArtistCommand
        {
            get
            {
                if (_selectedArtistCommand == null)
                {
                    _selectedArtistCommand = new DelegateCommand<string>(SelectedArtistExecute);
                }

                return _selectedArtistCommand;
            }
        }

        private void SelectedArtistExecute(string artistName)
        {
            ArtistName = artistName;
        }

        public ICommand SelectedTagCommand
        {
            get
            {
                if (_selectedTagCommand == null)
                {
                    _selectedTagCommand = new DelegateCommand<string>(SelectedTagExecute);
                }

                return _selectedTagCommand;
            }
        }

        /// <summary>
        /// Like ArtistName, TagName notifies on every selection. Each selection is also recorded as
        /// a statistics event carrying the tag name.
        /// </summary>
        private void SelectedTagExecute(string tagName)
        {
            TagName = tagName;
            _applicationContext.StatisticsContext.Collector.CollectEvent(SCollector.EventType.TagClicked, TagName);
        }

        #region helpers

        /// <summary>
        /// The loader receives the genre's model; the cast throws if the current tab is not a
        /// GenreViewModel.
        /// </summary>
        private void GetInfoForCurrentGenreValue()
        {
            GenreViewModel genreViewModel = (GenreViewModel)CurrentGenre;
            _genreInfoLoader.LoadInfoFor(genreViewModel.GenreModel);
        }

        #endregion
    }
}
