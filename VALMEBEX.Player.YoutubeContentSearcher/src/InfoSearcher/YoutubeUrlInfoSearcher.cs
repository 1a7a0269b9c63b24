/*
 * Info searcher that turns a single YouTube video id into one track result. Initialize stores the
 * id and a fresh SearchResult and returns that result at once. Start runs the async task, whose
 * DoWork builds a YoutubeUrlTrack, has IYoutubeUrlTrackInfoProvider fill it synchronously and adds
 * it to the same result. Completed fires afterward, and Initialize must come before Start.
 */
using System.Threading;
using VALMEBEX.Miscellaneous.Tools;
using VALMEBEX.Player.InfoSearch;
using VALMEBEX.Player.Logic.Threading;
using VALMEBEX.Player.Logic.Threading.AsyncTasks;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public class YoutubeUrlInfoSearcher : BaseRestartableAsyncTask, IInfoSearcher
	{
		private readonly IYoutubeUrlTrackInfoProvider _youtubeUrlTrackInfoProvider;

		private string _videoId;
		private SearchResult _searchResult;

		public YoutubeUrlInfoSearcher(IYoutubeUrlTrackInfoProvider youtubeUrlTrackInfoProvider)
			: base(new CancellationToken())
		{
			_youtubeUrlTrackInfoProvider = youtubeUrlTrackInfoProvider;
		}

		public ISearchResult Initialize(string query, ISearchResult previousSearchResult = null)
		{
			_videoId = query;
			_searchResult = new SearchResult();
			return _searchResult;
		}

		public ISearchResult Initialize(
			string artist, string album, System.Collections.Generic.IEnumerable<ITrack> currentAlbumTracks)
		{
			throw new System.NotSupportedException();
		}

		public ISearchResult Initialize(
			string artist, SearchType searchType, ISearchResult previousSearchResult = null)
		{
			throw new System.NotSupportedException();
		}

		public void Start()
		{
			Execute();
		}

		public void Stop()
		{
			Cancel();
		}

		public bool IsSearching
		{
			get
			{
				return IsWorking;
			}
		}

		public event System.EventHandler<InfoSearcherCompletedEventArgs> Completed;
		protected override void OnCompleted()
		{
			base.OnCompleted();
			EventsHelper.Raise(Completed, this, new InfoSearcherCompletedEventArgs(false));
		}

		protected override void DoWork(CancellationToken cancellationToken)
		{
			// An empty id, or Start without a prior Initialize, fails here before any network
			// work.
			if (string.IsNullOrEmpty(_videoId))
				throw new System.ApplicationException("Invalid youtube query");

			var youtubeUrlTrack = new YoutubeUrlTrack();
			youtubeUrlTrack.VideoId = _videoId;
			_youtubeUrlTrackInfoProvider.Track = youtubeUrlTrack;
			_youtubeUrlTrackInfoProvider.Execute(cancellationToken);

			// The track is added only after the provider returns, so a lookup that throws adds
			// nothing.
			_searchResult.Results.Add(youtubeUrlTrack);
		}
	}
}
