/*
 * Fills in missing artist covers by downloading them from each artist's CoverUrl, with no more
 * than a fixed number of downloads running at once. ScheduleTasks picks waiting artists when the
 * collection is set or grows, when the manager is enabled, and after each download ends. Each
 * download runs on a thread-pool task and then hands its result to the GUI thread. There the cover
 * is assigned (the default cover on failure), the slot is freed and scheduling runs again. Artists
 * that end with a non-null cover drop out of later picks.
 */
namespace VALMEBEX.Player.Logic.Covers
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Linq;

    using VALMEBEX.Player.Logic.Images;
    using VALMEBEX.Player.Logic.Models;
    using VALMEBEX.Player.Logic.Threading;

    public class ArtistCoverValidationManager
    {
        private int _maxSimultaneusDownloads;
        /// <summary>
        /// Counts downloads that have started but not finished; it is incremented in ScheduleTasks
        /// and decremented only in the GUI-thread completion handlers.
        /// </summary>
        private int _activeDownloads;
        private bool _isEnabled;
        private readonly IImage _defaultCover;
        private readonly ImageDownloader _imageDownloader;
        private ObservableCollection<Artist> _artists;
        /// <summary>
        /// Artists with a download in flight, which ScheduleTasks skips even though their Cover is
        /// still null.
        /// </summary>
        private readonly List<Artist> _currentArtists;

        public ArtistCoverValidationManager(IImage defaultCover, int maxSimultaneusDownloads = 3)
        {
            if (defaultCover == null) 
            {
                throw new ArgumentNullException("defaultCover");    
            }

            // A limit of zero or less would keep the scheduling loop from ever starting a
            // download.
            if (maxSimultaneusDownloads <= 0)
            {
                throw new ArgumentOutOfRangeException("maxSimultaneusDownloads");
            }

            _defaultCover = defaultCover;
            _maxSimultaneusDownloads = maxSimultaneusDownloads;
            _imageDownloader = new ImageDownloader();
            _currentArtists = new List<Artist>();
        }

        public ObservableCollection<Artist> Artists
        {
            get { return _artists; }

            set
            {
                if (_artists == value)
                {
                    return;
                } 

                // Detach from the old collection so its later changes no longer trigger
                // scheduling; downloads already running for its artists still finish and set their
                // covers.
                if (_artists != null)
                {
                    _artists.CollectionChanged -= OnArtistsCollectionChanged;    
                }

                _artists = value;

                if (_artists != null)
                {
                    _artists.CollectionChanged += OnArtistsCollectionChanged;    
                }

                // A newly bound collection may already hold artists without covers, so scheduling
                // runs at once if the manager is enabled.
                ScheduleTasks();
            }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }

            set
            {
                if (_isEnabled == value)
                {
                    return;
                }

                _isEnabled = value;
                // Only enabling triggers scheduling; after disabling, downloads in flight still
                // complete, but their ScheduleTasks calls return early.
                if (_isEnabled)
                {
                    ScheduleTasks();
                }
            }
        }

        private void ScheduleTasks()
        {
            if (_artists == null || !_isEnabled)
            {
                return;
            }

            // Fills free slots one artist at a time. For example, with a limit of 3 and five
            // eligible artists, three start now, and each completion starts one more until none
            // are left.
            while (_activeDownloads < _maxSimultaneusDownloads)
            {
                // Eligible means no cover yet, a non-empty URL and no download in flight; every
                // pass scans from the start, so picks follow collection order.
                var artist = _artists.FirstOrDefault(x => x.Cover == null && !string.IsNullOrEmpty(x.CoverUrl) && !_currentArtists.Contains(x));
                if (artist == null)
                {
                    break;
                }

                _currentArtists.Add(artist);
                _activeDownloads++;
                StartArtistCoverValidation(artist);
            }
        }

        private void OnArtistsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Remove and Move cannot add eligible artists, so only these actions reschedule.
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace ||
                args.Action == NotifyCollectionChangedAction.Reset)
            {
                ScheduleTasks(); 
            }
        }

        private void StartArtistCoverValidation(Artist artist)
        {
            new TaskFactory(TaskScheduler.Default).StartNew(() => ValidateArtistCover(artist));
        }

        private void ValidateArtistCover(Artist artist)
        {
            try
            {
                var cover = _imageDownloader.Download(artist.CoverUrl);
                // A null result is turned into an exception so it takes the same failure path as a
                // thrown error and ends with the default cover.
                if (cover == null)
                {
                    throw new Exception(string.Format("Can not fetch cover for artist {0}", artist.Name));
                }
                ProcessValidationSuccess(artist, cover);
            }
            catch (Exception)
            {
                ProcessValidationError(artist);
            }
        }

        private void ProcessValidationError(Artist artist)
        {
            // Completion arrives on a pool thread, so the method re-posts itself to the GUI
            // thread; the cover assignment and the counter and list updates then all happen there.
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessValidationError(artist));
                return;
            }

            try
            {
                artist.Cover = _defaultCover;
            }    
            finally
            {
                // The finally block frees the slot and the in-flight entry even if assigning Cover
                // throws, so a failing setter cannot permanently use up a download slot.
                _activeDownloads--;
                _currentArtists.Remove(artist);
                ScheduleTasks();    
            }
        }

        private void ProcessValidationSuccess(Artist artist, IImage cover)
        {
            if (Thread.CurrentThread != GuiThreadDispatcher.Instance.GuiThread)
            {
                GuiThreadDispatcher.Instance.RequestGuiThreadAction(() => ProcessValidationSuccess(artist, cover));
                return;
            }

            try
            {
                artist.Cover = cover;
            }
            finally
            {
                _activeDownloads--;
                _currentArtists.Remove(artist);
                ScheduleTasks();    
            }
        }
    }
}
