/*
 * Schedules search requests onto a fixed pool of searcher slots and merges the tracks they find
 * into one shared SearchResult. Requests wait in a linked-list queue, and GiveWorkForFreeSearchers
 * moves them into free slots, where ProcessSearchRequest creates a searcher through the factory,
 * sets it up by request type and starts it. Tracks added to a searcher's results collection are
 * routed through AppendTrack into the SearchResult. Completion, cancel and error events free the
 * slot and dispatch more queued work under the lock, then notify the request after the lock is
 * released. Initialize must be called after construction and after every Reset, since Reset clears
 * the SearchResult and Enqueue refuses to run without it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.Player.PluginCommons;
using VALMEBEX.Player.Logic.Models;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.Logic.Search.Requests;


namespace VALMEBEX.Player.Logic.Search
{
    /// <summary>
    /// Manages searching information using info searchers pool.
    /// Each info searcher in pool can process only one request at the current moment.
    /// When all info searchers are run, next requests are stored in queue.
    /// </summary>
    public class InfoSearchController : IInfoSearchController
    {
        /// <summary>
        /// One pool slot; a null Searcher marks the slot as free for GiveWorkForFreeSearchers, and
        /// ClearContext nulls it again when the work ends.
        /// </summary>
        private class InfoSearcherContext
        {
            public IInfoSearcher Searcher;
            public ISearchResult Result;
            public SearchRequest Request;
            /// <summary>
            /// Passed to SearchResult.AppendTrack as its second argument in the default path: true
            /// for general and continue requests, false for top-artist, YouTube and album requests.
            /// </summary>
            public bool IsRelevant;
            public int Id = -1;
        }

        /// <summary>
        /// At most this many searchers run at once; further requests stay queued.
        /// </summary>
        private const int InfoSearchersPoolSize = 5;
        private IInfoSearcherFactory _infoSearcherFactory;
        private InfoSearcherContext[] _infoSearchersPool;
        /// <summary>
        /// Holds the single general-type request (General, TopArtistTracks or YoutubeUrl).
        /// Completion does not clear it, so a second general-type request throws until Reset, or
        /// until the request holding it fails during setup.
        /// </summary>
        private GeneralSearchRequest _generalSearchRequest;
        private ContinueSearchRequest _continueSearchRequest;
        /// <summary>
        /// Taken from completion of general or continue requests (subclasses included) and required
        /// to be true before a continue request may start.
        /// </summary>
        private bool _hasMoreResults;
        private SearchResult _searchResult;
        /// <summary>
        /// Result of the latest non-album request, passed to a continue searcher so it can go on
        /// from where that search stopped.
        /// </summary>
        private ISearchResult _previousSearchResult;
        /// <summary>
        /// Snapshot of SearchResult.Albums taken when a new continue request appends its first
        /// track; tracks belonging to these albums are dropped for plain continue requests.
        /// </summary>
        private Album[] _lastSearchAlbums;
        private SearchRequest _currentContinueSearchRequest;

        /// <summary>
        /// Both maps let event handlers find the slot from the event sender; entries are added in
        /// ProcessSearchRequest and removed by ContextFromInfoSearcher.
        /// </summary>
        private Dictionary<IInfoSearcher, InfoSearcherContext> _infoSearchers = new Dictionary<IInfoSearcher, InfoSearcherContext>();
        private Dictionary<ObservableCollection<ITrack>, InfoSearcherContext> _infoSearcherResults = new Dictionary<ObservableCollection<ITrack>, InfoSearcherContext>();
        private LinkedList<SearchRequest> _requestsQueue = new LinkedList<SearchRequest>();
        /// <summary>
        /// While false, GiveWorkForFreeSearchers dispatches nothing and requests only accumulate in
        /// the queue.
        /// </summary>
        private bool _isEnabled = true;
        private object _thisLock = new object();


        public InfoSearchController(IInfoSearcherFactory infoSearcherFactory)
        {
            if (infoSearcherFactory == null)
                throw new ArgumentNullException("infoSearcherFactory");

            _infoSearcherFactory = infoSearcherFactory;

            // Builds the empty pool; _searchResult stays null until Initialize is called.
            Reset();
        }

        public void Initialize(SearchResult searchResult)
        {
            if (searchResult == null)
                throw new ArgumentNullException("searchResult");

            _searchResult = searchResult;
        }

        public void Reset()
        {
            lock (_thisLock)
            {
                // Queued requests are only told they were dequeued; running ones below are ended
                // and their searchers stopped.
                foreach(var request in _requestsQueue)
                    if (request != null)
                        request.Dequeue();
                
                _requestsQueue.Clear();

                if (_infoSearchersPool != null)
                {
                    foreach (var infoSearcherContext in _infoSearchersPool)
                    {
                        if (infoSearcherContext.Request != null)
                            infoSearcherContext.Request.EndProcessing();

                        if (infoSearcherContext.Searcher != null)
                            infoSearcherContext.Searcher.Stop();
                    }
                }

                // The old contexts are replaced by fresh ones with indices 0 to 4, so every slot
                // starts free.
                _infoSearchersPool = new InfoSearcherContext[InfoSearchersPoolSize];

                for (int i = 0; i < InfoSearchersPoolSize; ++i)
                    _infoSearchersPool[i] = new InfoSearcherContext { Id = i };

                _generalSearchRequest = null;
                _continueSearchRequest = null;
                _hasMoreResults = false;
                _searchResult = null;
                _isEnabled = true;
            }
        }

        public IEnumerable<SearchRequest> Queue
        {
            // Exposes the underlying linked list itself, not a copy.
            get { return _requestsQueue; }
        }

        public void Enqueue(SearchRequest request, bool highPriority=false)
        {
            if (request == null)
                throw new ArgumentNullException("request");

            // Checked before taking the lock, so Enqueue fails on a controller that was reset or
            // never initialized.
            if (_searchResult == null)
                throw new Exception(typeof(InfoSearchController).Name + " should be initialized");

            lock (_thisLock) 
            {
                request.Enqueue();                                       

                // High-priority requests jump to the front, so the next free slot takes them
                // before older requests.
                if (highPriority)
                    _requestsQueue.AddFirst(request);
                else
                    _requestsQueue.AddLast(request);                        

                // Dispatch happens at once; an exception from ProcessSearchRequest propagates out
                // of Enqueue after the request has already left the queue.
                GiveWorkForFreeSearchers();
            }
        }

        public void Dequeue(SearchRequest request)
        {
            lock (_thisLock)
            {
                // Only requests still waiting can be removed; a running or unknown request makes
                // this a silent no-op.
                if (!_requestsQueue.Remove(request))
                    return;

                request.Dequeue();
            }

            // Called after the lock is released.
            request.NotifyOnDequeued();
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                lock (_thisLock)
                {
                    if (_isEnabled == value)
                        return;

                    _isEnabled = value;

                    // Disabling only stops new dispatch; searchers already running go on until
                    // they finish.
                    if (_isEnabled)
                        GiveWorkForFreeSearchers();
                }
            }
        }

        public event GenericEventHandler<Exception> ErrorOccurred;

        
        /// <param name="infoSearcher">info searcher to find context for</param>
        /// <returns>context with info searcher or null</returns>
        private InfoSearcherContext ContextFromInfoSearcher(object infoSearcher)
        {
            // The lookup also unregisters the searcher and its results collection, so only the
            // first terminal event of a searcher gets a context; later ones find nothing and the
            // handlers return early.
            var theInfoSearcher = infoSearcher as IInfoSearcher;

            if (theInfoSearcher == null)
                return null;

            //get the context for info searcher
            InfoSearcherContext context;

            if (_infoSearchers.TryGetValue(theInfoSearcher, out context) == false)
                return null;

            //remove info searcher from collection
            _infoSearchers.Remove(theInfoSearcher);

            //remove results from collection
            if (context.Result != null && _infoSearcherResults.ContainsKey(context.Result.Results))
                _infoSearcherResults.Remove(context.Result.Results);

            return context;
        }


        private InfoSearcherContext ContextFromInfoSearcherResults(object infoSearcherResults)
        {
            var results = infoSearcherResults as ObservableCollection<ITrack>;

            if (results == null)
                return null;

            //get the context for the track
            InfoSearcherContext context;

            // Unlike ContextFromInfoSearcher, this lookup leaves the mapping in place, because a
            // collection raises many Add events during one search.
            if (_infoSearcherResults.TryGetValue(results, out context) == false)
                return null;

            return context;
        }


        /// <summary>
        /// The caller must hold _thisLock.
        /// </summary>
        private void GiveWorkForFreeSearchers()
        {
            //assume performed under lock!
            if (!_isEnabled)
                return;

            // Slots are scanned in index order, and only free slots take work; with three busy
            // slots and one queued request, the first free slot gets it.
            foreach (var context in _infoSearchersPool)
            {
                if (context.Searcher == null)
                {
                    //if no one searcher is run
                    //and queue is empty - do nothing
                    if (_requestsQueue.Count == 0)
                        break;

                    //if searcher can be run, get the top request from queue,
                    //initialize info searcher and start it.
                    var request = _requestsQueue.First.Value;
                    // The request is removed before processing, so a request whose setup throws is
                    // not put back in the queue.
                    _requestsQueue.RemoveFirst();

                    //process request
                    ProcessSearchRequest(context, request);
                }
            }
        }


        private void ProcessSearchRequest(InfoSearcherContext context, SearchRequest request)
        {
            try
            {
                context.Request = request;
                // The searcher type depends on the runtime request type; the same request type
                // decides the branch below.
                context.Searcher = _infoSearcherFactory.Create(request.GetType());
                context.Searcher.Completed += OnSearcherCompleted;
                context.Searcher.Cancelled += OnSearcherCancelled;
                context.Searcher.ErrorOccurred += OnSearcherErrorOccurred;

                //switch the search request and perform initializations of context depending on request type
                var name = context.Request.GetType().Name;

                // Matching is by exact type name, so a request subclass not listed here ends in
                // the default branch even if its base type is listed.
                switch (name)
                {
                    case "GeneralSearchRequest":
                        if (_generalSearchRequest != null)
                        {
                            throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
                        }

                        _generalSearchRequest = context.Request as GeneralSearchRequest;
                        context.IsRelevant = true;
                        // The null second argument starts a fresh search with no earlier result to
                        // continue from.
                        context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, null);
                        break;

                    case "ContinueSearchRequest":
                        {
                            // A continue request requires a general request that was set up, is no
                            // longer processing, has no other continue request running, and
                            // reported more results.
                            if (_generalSearchRequest == null)
                            {
                                throw new InvalidOperationException("General request was not processed. Unable to schedule continue request without general request completed.");
                            }

                            if (_generalSearchRequest.IsProcessing)
                            {
                                throw new InvalidOperationException("General request was not finished. Unable to schedule general and continue requests at the same time.");
                            }

                            //can be performed only in batch mode
                            if (_continueSearchRequest != null)
                            {
                                throw new InvalidOperationException("Continue request was already scheduled. Unable to schedule many continue requests at the same time.");
                            }

                            if (_hasMoreResults == false)
                            {
                                throw new InvalidOperationException("Unable to schedule continue search because there are no search results");
                            }

                            _continueSearchRequest = context.Request as ContinueSearchRequest;
                            context.IsRelevant = true;
                            // The query comes from the stored general request; the previous result
                            // tells the searcher where to go on.
                            context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, _previousSearchResult);
                        }
                        break;

                    case "AlbumSearchRequest":
                        {
                            var searchRequest = context.Request as AlbumSearchRequest;
                            // Album requests do not touch _generalSearchRequest or
                            // _continueSearchRequest, so they may run alongside general and
                            // continue requests.
                            context.Result = context.Searcher.Initialize(searchRequest.Artist, searchRequest.Album, searchRequest.Tracks);
                        }
                        break;

                    case "TopArtistTracksSearchRequest":
                        {
                            if (_generalSearchRequest != null)
                            {
                                throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
                            }

                            // TopArtistTracksSearchRequest derives from GeneralSearchRequest, so
                            // this cast succeeds and the request occupies the single general slot.
                            _generalSearchRequest = context.Request as GeneralSearchRequest;
                            context.IsRelevant = false;
                            // Same query path as a general search, but initialized with
                            // SearchType.Trending.
                            context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, SearchType.Trending, null);
                        }                        
                        break;

                    case "TopArtistTracksContinueSearchRequest":
                        {
                            if (_generalSearchRequest == null)
                            {
                                throw new InvalidOperationException("General request was not processed. Unable to schedule continue request without general request completed.");
                            }

                            if (_generalSearchRequest.IsProcessing)
                            {
                                throw new InvalidOperationException("General request was not finished. Unable to schedule general and continue requests at the same time.");
                            }

                            //can be performed only in batch mode
                            if (_continueSearchRequest != null)
                            {
                                throw new InvalidOperationException("Continue request was already scheduled. Unable to schedule many continue requests at the same time.");
                            }

                            if (_hasMoreResults == false)
                            {
                                throw new InvalidOperationException("Unable to schedule continue search because there are no search results");
                            }

                            // TopArtistTracksContinueSearchRequest derives from
                            // ContinueSearchRequest, so it occupies the same single continue slot
                            // as a plain continue request.
                            _continueSearchRequest = context.Request as ContinueSearchRequest;
                            context.IsRelevant = false;
                            context.Result = context.Searcher.Initialize(_generalSearchRequest.Query, SearchType.Trending, _previousSearchResult);
                        }
                        break;

                    case "YoutubeUrlSearchRequest":
                        {
                            if (_generalSearchRequest != null)
                            {
                                throw new Exception("General request was already scheduled. Unable to schedule many general requests.");
                            }

                            // A YouTube request also takes the general slot, but the searcher gets
                            // its VideoId, not a query.
                            var ytRequest = context.Request as YoutubeUrlSearchRequest;
                            _generalSearchRequest = ytRequest;
                            context.IsRelevant = false;
                            context.Result = context.Searcher.Initialize(ytRequest.VideoId, null);
                        }
                        break;

                    default:
                        throw new InvalidOperationException(String.Format("Request has unknown type name \"{0}\"", context.Request.GetType().Name));
                }

                //perform common context initializations
                context.Result.Results.CollectionChanged += OnSearcherResultsCollectionChanged;

                // The maps are filled and StartProcessing is called before Start, so events raised
                // by the searcher can already find this context and see the request as processing.
                _infoSearchers.Add(context.Searcher, context);
                _infoSearcherResults.Add(context.Result.Results, context);

                // Album requests leave the previous result alone, so a later continue request
                // still goes on from the last general or continue search.
                if (!(context.Request is AlbumSearchRequest))
                    _previousSearchResult = context.Result;

                //notify request about start processing
                context.Request.StartProcessing();

                //finally, start the searcher
                context.Searcher.Start();
            }
            catch (Exception)
            {   
                //finalize the request because it is faulted. 
                if (context.Request != null)
                {
                    context.Request.EndProcessing();

                    // Only clears the shared slot if this request was the one holding it; a
                    // duplicate general request that failed its check leaves the earlier one in
                    // place.
                    if (context.Request == _generalSearchRequest)
                        _generalSearchRequest = null;
                    else
                        if (context.Request == _continueSearchRequest)
                            _continueSearchRequest = null;
                }

                // Unhooks the searcher's events and frees the slot before the exception is
                // rethrown to Enqueue or to the dispatching handler.
                ClearContext(context);

                throw;
            }

        }

        /// <summary>
        /// Leaves Request set; the slot counts as free because Searcher becomes null.
        /// </summary>
        private void ClearContext(InfoSearcherContext context)
        {
            if (context.Result != null)
            {
                context.Result.Results.CollectionChanged -= OnSearcherResultsCollectionChanged;
                context.Result = null;
            }

            if (context.Searcher != null)
            {
                context.Searcher.Completed -= OnSearcherCompleted;
                context.Searcher.Cancelled -= OnSearcherCancelled;
                context.Searcher.ErrorOccurred -= OnSearcherErrorOccurred;
                context.Searcher = null;
            }

            context.IsRelevant = false;
        }

        /// <returns>exception if it occured or null if the request finalized successfully</returns>
        private Exception FinalizeSearchRequestProcessing(InfoSearcherContext context)
        {
            // Runs under the caller's lock; any exception, including one from dispatching the next
            // queued request, is returned so the caller can raise ErrorOccurred after releasing
            // the lock.
            try
            {
                context.Request.EndProcessing();

                // The general request is not cleared here, so later continue requests can still
                // use its query.
                if (context.Request == _continueSearchRequest)
                    _continueSearchRequest = null;

                ClearContext(context);

                // The slot freed just above can be handed the next queued request at once.
                GiveWorkForFreeSearchers();
            }
            catch (Exception e)
            {
                return e;
            }

            return null;
        }

        //
        // events of info searcher
        //
        
        private void OnSearcherCompleted(object sender, InfoSearcherCompletedEventArgs eventArgs)
        {
            InfoSearcherContext context = null;
            Exception exception = null;

            lock (_thisLock)
            {
                context = ContextFromInfoSearcher(sender);

                if (context == null)
                    return;

                // The `is` checks also match the top-artist and YouTube subclasses; album
                // completions leave _hasMoreResults unchanged.
                if (context.Request is GeneralSearchRequest || context.Request is ContinueSearchRequest)
                    _hasMoreResults = eventArgs.HasMoreResults;

                //prevent deadlock
                exception = FinalizeSearchRequestProcessing(context);
            }

            // Runs after the lock is released and passes HasMoreResults on to context.Request.
            context.Request.NotifyOnCompleted(eventArgs.HasMoreResults);

            if (exception != null)
            {
                // Raised only when finalizing or dispatching failed, after the request was
                // notified.
                EventsHelper.Raise(ErrorOccurred, exception);
            }
        }

        private void OnSearcherCancelled(object sender, EventArgs eventArgs)
        {
            InfoSearcherContext context = null;
            Exception exception = null;

            lock (_thisLock)
            {
                context = ContextFromInfoSearcher(sender);

                if (context == null)
                    return;

                //prevent deadlock
                exception = FinalizeSearchRequestProcessing(context);
            }

            // Runs after the lock is released.
            context.Request.NotifyOnCancelled();

            if (exception != null)
            {
                EventsHelper.Raise(ErrorOccurred, exception);
            }
        }

        private void OnSearcherErrorOccurred(object sender, ErrorOccurredEventArgs args)
        {
            InfoSearcherContext context = null;
            Exception exception = null;

            lock (_thisLock)
            {
                context = ContextFromInfoSearcher(sender); 

                if (context == null)
                    return;

                //prevent deadlock
                exception = FinalizeSearchRequestProcessing(context);
            }

            // The searcher's own exception goes to the request, while ErrorOccurred below reports
            // only failures from finalizing or dispatching.
            context.Request.NotifyOnErrorOccurred(args.Exception);

            if (exception != null)
            {
                EventsHelper.Raise(ErrorOccurred, exception);
            }
        }

        //
        // events of info searcher results
        //
        private void OnSearcherResultsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            //only adding tracks supported
            if (args.Action == NotifyCollectionChangedAction.Add)
            {
                // Other collection actions, such as removes or resets, are ignored without taking
                // the lock.
                lock (_thisLock)
                {
                    var context = ContextFromInfoSearcherResults(sender);

                    if (context == null)
                        return;

                    // An exception from any track stops the rest of this batch and is swallowed,
                    // so no caller sees it.
                    try
                    {
                        // Tracks arriving after the request ended or the searcher stopped are
                        // ignored.
                        if (context.Request != null && context.Request.IsProcessing &&
                            context.Searcher.IsSearching)
                        {   
                            /*
                             * We do not need to check that sender is the
                             * same context.Result.Results, because two events
                             * cannot be handled at the same thread at the same time,
                             * and we checked sender (equal to Results)
                             * in _infoSearcherResults against _currentInfoSearcher
                             */
                            foreach (ITrack track in args.NewItems)
                                AppendTrack(track, context);
                        }
                    }
                    catch (Exception) {}
                }
            }
        }

        /// <summary>
        /// Chooses for each track whether it is appended as relevant, appended with true for
        /// top-artist rules, or dropped.
        /// </summary>
        private void AppendTrack(ITrack track, InfoSearcherContext context)
        {
            // this effect is needed to see old tracks before new ones from another albums are included
            SearchRequest currRequest = context.Request;
            // The `is` check is true for TopArtistTracksContinueSearchRequest too, so the snapshot
            // is taken once per continue request of either kind, on its first track.
            if (currRequest != null && 
                currRequest is ContinueSearchRequest && 
                this._currentContinueSearchRequest != currRequest)
            {
                this._lastSearchAlbums = this._searchResult.Albums.ToArray();
                this._currentContinueSearchRequest = currRequest;
            }


            // This method appends track to the search result according to its rule.

            // Find an album whose artist is the same as track has.
            Album album = _searchResult.FindAlbumForTrack(track);
            // For top-artist requests, a track without an album, or whose album has fewer than 4
            // tracks, is appended with true. An album with 3 tracks takes this path; one with 4
            // falls through.
            if(currRequest != null && currRequest is TopArtistTracksSearchRequest && album == null)
            {   // But if it should be a manual album and it does not exist yet
                _searchResult.AppendTrack(track, true); // a track doesn't have album
                return;
            }

            if (currRequest != null && currRequest is TopArtistTracksSearchRequest && 
                album != null && album.Tracks.Count < 4)
            {   // But if it should be a manual album and it exists
                _searchResult.AppendTrack(track, true); // a track has an album
                return;
            }

			// The same album rule applies to top-artist continue requests before the snapshot
			// check below.
			if(currRequest != null && currRequest is TopArtistTracksContinueSearchRequest && album == null)
            {   // If the continueing seach is in process
				_searchResult.AppendTrack(track, true);
                return;
            }

            if (currRequest != null && currRequest is TopArtistTracksContinueSearchRequest && album != null && album.Tracks.Count < 4)
            {   // But if it should be a manual album and it exists
                _searchResult.AppendTrack(track, true);     // a track has an album
                return;
            }

            // For continue requests of either kind, a track whose album was in the snapshot is
            // dropped, so earlier albums do not grow during a continue search.
            if (currRequest != null && 
                currRequest is ContinueSearchRequest &&
                _lastSearchAlbums.Contains(album))
            {   // Disable adding to previous albums
                return;
            }

            // If it is a manual album anyway - this behavior will be changed inside _searchResult.AppendTrack
            _searchResult.AppendTrack(track, context.IsRelevant); 
        }
    }

}
