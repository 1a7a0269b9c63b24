/*
 * Builds and holds the whole set of application services in one object, creating them all in the
 * constructor. Later services receive earlier ones, so construction order matters. The global and
 * statistics contexts come first. Search, download and paid features get this whole object,
 * playback reuses the download context's content-load controller, and history wraps the download
 * context. Disposal releases only the playback context.
 */
using System;

namespace VALMEBEX.Player.UI.Contexts.Default
{
    internal class DefaultApplicationContext : IApplicationContext, IDisposable
    {   
        public DefaultApplicationContext()
        {
            InitializeContext();
        }

        #region Implementation of IApplicationContext

        public IGlobalContext             GlobalContext             { get; private set; }
        public ISearchContext             SearchContext             { get; private set; }
        public IDownloadContext           DownloadContext           { get; private set; }
        public IPlaybackContext           PlaybackContext           { get; private set; }
        public IHistoryContext            HistoryContext            { get; private set; }
        public IStatisticsContext         StatisticsContext         { get; private set; }
        public IPaidFeaturesContext       PaidFeaturesContext       { get; private set; } 

        #endregion

        private void InitializeContext()
        {
            GlobalContext           = new DefaultGlobalContext();
            StatisticsContext       = new DefaultStatisticsContext();
            SearchContext           = new DefaultSearchContext(this);
            DownloadContext         = new DefaultDownloadContext(this);
            // Must follow the download context, because its ContentLoadController is read here;
            // swapping these two lines would dereference a null DownloadContext.
            PlaybackContext         = new DefaultPlaybackContext(DownloadContext.ContentLoadController);
            HistoryContext          = new DefaultHistoryContext(DownloadContext);
            PaidFeaturesContext     = new DefaultPaidFeaturesContext(this);

        }

        #region Implementation of IDisposable
        public void Dispose()
        {
            if (PlaybackContext != null)
            {
                PlaybackContext.Dispose();
                PlaybackContext = null;
            }

            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
