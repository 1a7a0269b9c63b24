/*
 * Shows a genre's top artists a page at a time. Artists that already have a cover go straight into
 * TopArtists, while the first artists up to the current cap go, cover or not, to a cover
 * validation manager through a shared list. The model's collection events, each coverless artist's
 * Cover change and the genre's IsLoading change all feed back into TopArtists and HasMoreItems.
 * AppendNextPage raises the cap by one page, and deactivating the tab resets the cap and rebuilds
 * both lists from the model.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.ViewModels.Abstract;
using VALMEBEX.Player.Logic.Models;
using VALMEBEX.Player.Logic.Covers;
using VALMEBEX.Player.Logic.Images;

namespace VALMEBEX.Player.UI.ViewModels
{
    public class GenreViewModel : UiSyncedViewModel, ITabViewModel
    {
        #region private fields

        private const int DefaultItemsCount = 30;
        private const int PageItemsCount = 10;
        /// <summary>
        /// Upper bound on both TopArtists and the validator's list. It starts at DefaultItemsCount,
        /// grows by at most PageItemsCount per AppendNextPage and returns to DefaultItemsCount on
        /// deactivation.
        /// </summary>
        private int _currentItemsCountRestriction;
        private bool _isActive;
        private bool _hasMoreItems;
        /// <summary>
        /// Artists handed to the cover validator, in model order; the same collection is assigned
        /// as the manager's Artists, so whatever is added here is shared with it.
        /// </summary>
        private ObservableCollection<Artist> _readyToLoadCoverArtists;
        private ArtistCoverValidationManager _artistCoverValidationManager;

        #endregion

        public GenreViewModel(IApplicationContext applicationContext, Genre genre)
            : base(applicationContext.GlobalContext.MainDispatcher)
        {
            if (genre == null)
            {
                throw new ArgumentNullException("genre");
            }
            GenreModel = genre;
            Name = genre.Name;

            GenreModel.TopArtists.CollectionChanged += OnTopArtistCollectionChanged;
            GenreModel.PropertyChanged += OnGenrePropertyChanged;

            TopArtists = new ObservableCollection<Artist>();
            _readyToLoadCoverArtists = new ObservableCollection<Artist>();
            IImage unknownAlbumCoverImage = ImageTools.Instance.CreateImageFromNative(Properties.Resources.ImgUnknownAlbumCover);
            // The list is assigned before the first rebuild, so the manager holds the collection
            // from the start.
            _artistCoverValidationManager = new ArtistCoverValidationManager(unknownAlbumCoverImage, 3);
            _artistCoverValidationManager.Artists = _readyToLoadCoverArtists;

            _currentItemsCountRestriction = DefaultItemsCount;
            UpdateTopArtists();
        }

        #region public methods

        public Genre GenreModel { get; private set; }
        public string Name { get; set; }

        public ObservableCollection<Artist> TopArtists { get; private set; }

        public bool HasMoreItems
        {
            get
            {
                return _hasMoreItems;
            }
            private set
            {
                if (_hasMoreItems == value) { return; }
                _hasMoreItems = value;
                NotifyPropertyChanged("HasMoreItems");
            }
        }

        public bool IsActive
        {
            get
            {
                return _isActive;
            }
            set
            {
                if (_isActive == value) { return; }
                _isActive = value;
                // Cover validation is switched on and off together with the tab.
                _artistCoverValidationManager.IsEnabled = value;
                // Leaving the tab shrinks the view back to the first DefaultItemsCount artists, so
                // coming back starts from the first page again.
                if (!_isActive)
                {
                    _currentItemsCountRestriction = DefaultItemsCount;
                    UpdateTopArtists();
                }
            }
        }

        public void AppendNextPage()
        {
            // You can not just block this by HasMoreItems flag (in XAML),
            // due to some bug in ScrollViewer that sends appending commands in batch.
            // Simple order modifications - at first number of items, and after - covers - will not help.

            int nextPageItemsCount = Math.Min(GenreModel.TopArtists.Count - _currentItemsCountRestriction, PageItemsCount);
            // Zero or less means every model artist is already within the cap, so repeated calls
            // stop here without changing anything. Example: 45 artists and a cap of 30 give 10 and
            // a cap of 40; the next call gives 5 and a cap of 45; the call after that returns.
            if (nextPageItemsCount <= 0) { return; }
            _currentItemsCountRestriction += nextPageItemsCount;

            // Takes the next artists in model order that the validator doesn't hold yet. Only
            // those with a cover that a rebuild has not already shown become visible now; the rest
            // appear later through OnArtistPropertyChanged once their Cover is set.
            var unready = GenreModel.TopArtists.Where(x => !_readyToLoadCoverArtists.Contains(x)).Take(nextPageItemsCount).ToArray();
            foreach (Artist artist in unready)
            {
                if (artist.Cover != null && !TopArtists.Contains(artist))
                {
                    TopArtists.Add(artist);
                }
                _readyToLoadCoverArtists.Add(artist);
            }

            UpdateHasMoreItems();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Rebuilds both lists from scratch against the current cap. The two counts are capped
        /// separately, so with a cap of 30 the first 30 model artists go to the validator, while
        /// TopArtists holds up to 30 artists with covers, possibly from further down the model
        /// list.
        /// </summary>
        private void UpdateTopArtists()
        {
            TopArtists.Clear();
            _readyToLoadCoverArtists.Clear();
            foreach (var artist in GenreModel.TopArtists)
            {
                if (artist.Cover != null)
                {
                    // Add to visible immediately
                    if (TopArtists.Count < _currentItemsCountRestriction)
                    {
                        TopArtists.Add(artist);
                    }
                }
                else
                {
                    // Track for a cover
                    artist.PropertyChanged += OnArtistPropertyChanged;
                }

                // Add to covers validator anyhow
                if (_readyToLoadCoverArtists.Count < _currentItemsCountRestriction)
                {
                    _readyToLoadCoverArtists.Add(artist);
                }
            }
            UpdateHasMoreItems();
        }

        #endregion

        #region collection and property change handlers

        /// <summary>
        /// Added artists follow the same rules as in UpdateTopArtists, removed ones leave both
        /// lists and lose the Cover subscription, and Reset rebuilds everything; other actions
        /// change nothing here.
        /// </summary>
        private void OnTopArtistCollectionChanged(Object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Artist artist in args.NewItems)
                {
                    if (artist.Cover != null)
                    {
                        // Add to visible immediately
                        if (TopArtists.Count < _currentItemsCountRestriction)
                        {
                            TopArtists.Add(artist);
                        }
                    }
                    else
                    {
                        // Track for a cover
                        artist.PropertyChanged += OnArtistPropertyChanged;
                    }

                    // Add to covers validator anyhow
                    if (_readyToLoadCoverArtists.Count < _currentItemsCountRestriction)
                    {
                        _readyToLoadCoverArtists.Add(artist);
                    }
                }
                UpdateHasMoreItems();
            }
            else if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Artist artist in args.OldItems)
                {
                    TopArtists.Remove(artist);
                    _readyToLoadCoverArtists.Remove(artist);
                    artist.PropertyChanged -= OnArtistPropertyChanged;
                }
                UpdateHasMoreItems();
            }
            else if (args.Action == NotifyCollectionChangedAction.Reset)
            {
                UpdateTopArtists();
            }
        }

        /// <summary>
        /// Once a tracked artist's Cover becomes non-null, it is appended if there is room under
        /// the cap and the genre still lists it, so visible order follows the order in which
        /// covers arrive. The subscription is then dropped, while a Cover that is still null keeps
        /// it.
        /// </summary>
        private void OnArtistPropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "Cover")
            {
                Artist artist = (Artist)sender;
                if (artist.Cover != null)
                {
                    if (TopArtists.Count < _currentItemsCountRestriction && !TopArtists.Contains(artist) && GenreModel.TopArtists.Contains(artist))
                    {
                        TopArtists.Add(artist);
                    }
                    artist.PropertyChanged -= OnArtistPropertyChanged;
                }
                UpdateHasMoreItems();
            }
        }

        private void OnGenrePropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "IsLoading")
            {
                UpdateHasMoreItems();
            }
        }

        /// <summary>
        /// True while some model artists have not yet been handed to the validator or while the
        /// genre is still loading. For example, 40 of 45 handed over gives true, and 45 of 45 with
        /// loading finished gives false.
        /// </summary>
        private void UpdateHasMoreItems()
        {
            HasMoreItems = _readyToLoadCoverArtists.Count < GenreModel.TopArtists.Count || GenreModel.IsLoading;
        }

        #endregion
    }
}
