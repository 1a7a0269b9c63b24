/*
 * Downloads chunks into one buffer in parallel, fetching each chunk as a byte-range request over
 * one of several direct links resolved for a video id. Download sizes the buffer from the last
 * chunk's destination end and resolves the links. It then runs one worker per chunk, with
 * parallelism equal to the number of links obtained. Links are shared through a concurrent queue:
 * a worker takes one and puts it back after a successful request. Progress is counted in bytes
 * under a lock and reported in whole-percent steps. Cancellation is rethrown, and other failures
 * are wrapped in a WebException that keeps the originals.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using VALMEBEX.Player.AudioExtractor;
using VALMEBEX.Player.AudioExtractor.SignatureDeciphers;
using VALMEBEX.Player.AudioExtractor.Youtube;
using VALMEBEX.Miscellaneous.Tools;
using static VALMEBEX.Miscellaneous.Tools.WebHelper;

namespace VALMEBEX.Player.YoutubeContentSearcher {

	public class FastChunksDownloader : IChunksDownloader, INotifyPropertyChanged {

		private double _progress;
		private long _bytesToDownload;
		private long _bytesDownloaded;
		private long _bytesDownloadedInPercents;

		private IProcessingContext _processingContext;
		private readonly ITimestampDependedSignatureDecipher _timestampDependedSignatureDecipher;
		private object _lock;

		public FastChunksDownloader (
			IProcessingContext processingContext,
			ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher,
			int maxTasks = 10) {
			MaxTasks = maxTasks;
			_processingContext = processingContext;
			_timestampDependedSignatureDecipher = timestampDependedSignatureDecipher;
			_lock = new object ();
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public int MaxTasks { get; private set; }

		public double Progress {
			get { return _progress; }
			private set {
				if (_progress == value)
					return;
				_progress = value;
				OnPropertyChanged ("Progress");
			}
		}

		public void Download (string uri, Chunk[] chunksMap, Stream destinationStream) {
			var lastChunk = chunksMap.Length - 1;
			// The total comes from the last chunk, so a last chunk at destination offset 9000 with
			// size 1000 gives a 10000-byte buffer.
			var totalDownload = chunksMap[lastChunk].DestinationRelativePosition + chunksMap[lastChunk].Size;
			ResetProgress (totalDownload);

			var totalBuffer = new byte[_bytesToDownload];
			var directLinks = GetDirectLinksForVideoId (uri, MaxTasks, _timestampDependedSignatureDecipher);
			// Parallelism matches the link count. A link whose request failed is not put back, so
			// later workers can find the queue empty and fail with InvalidOperationException.
			var paralleloptions = new ParallelOptions () { MaxDegreeOfParallelism = directLinks.Count };
			try {
				var exceptions = new ConcurrentQueue<Exception> ();
				Parallel.ForEach (chunksMap, paralleloptions, chunk => {
					ParallelDownloadChunksRange (chunk, totalBuffer, directLinks, exceptions);
				});
				if (exceptions.Count > 0) {
					throw new AggregateException (exceptions);
				}
			} catch (AggregateException ex) {
				if (ex.InnerExceptions.Any (x => x.Message.Contains ("The operation was canceled."))) {
					throw ex.InnerExceptions.FirstOrDefault (x => x.Message.Contains ("The operation was canceled."));
				}
				throw new WebException ("Download file exception", ex);
			}
			destinationStream.Write (totalBuffer, 0, totalBuffer.Length);
		}

		private void ParallelDownloadChunksRange (
			Chunk chunk, byte[] totalBuffer, ConcurrentQueue<string> directLinks, ConcurrentQueue<Exception> exceptions) {
			try {
				// Cancellation is checked before a link is taken, so a cancelled worker holds no
				// link.
				_processingContext.CheckProcessState ();
				string directLink;
				if (!directLinks.TryDequeue (out directLink)) {
					throw new InvalidOperationException ("Unable to receive direct video URL");
				}
				var webContext = new WebContext {
					Cancellation = _processingContext.Cancellation,
					RangeFrom = chunk.Position,
					RangeTo = chunk.Position + chunk.Size - 1
				};
				const int attempts = 20;
				const int timeout = 5000;
				webContext.AttemptionsCount = attempts;
				webContext.ReadWriteTimeout = timeout;
				webContext.ResponseTimeout = timeout;

				// Bytes go straight into the shared buffer at the chunk's destination offset, and
				// the callback forwards each read count to UpdateProgress; a short total counts as
				// a failure.
				if(WebHelper.GetWebContentAsBytes (directLink, totalBuffer, (int)chunk.DestinationRelativePosition, (int)chunk.Size, webContext, read => UpdateProgress (read)) != chunk.Size)
					throw new InvalidDataException("Unable to receive all chunk bytes");
				// The link is returned to the queue only after success, for the next chunk to use.
				directLinks.Enqueue (directLink);
			} catch (Exception ex) {
				exceptions.Enqueue (ex);
			}
		}

		/// <summary>
		/// Resolves linksCount links independently and in parallel, so fewer links than asked may
		/// come back. Failures are collected and thrown together only when no link at all was
		/// obtained.
		/// </summary>
		private static ConcurrentQueue<string> GetDirectLinksForVideoId (
			string videoId, int linksCount, ITimestampDependedSignatureDecipher timestampDependedSignatureDecipher) {
			var linksQueue = new ConcurrentQueue<string> ();
			var youtubeParser = new YoutubeDirectLinkParser (timestampDependedSignatureDecipher);
			var exceptions = new ConcurrentQueue<Exception> ();
			var tasks = new System.Collections.Generic.List<Task> ();
			for (var i = 0; i < linksCount; i++) {
				tasks.Add (new Task (
					() => {
					try {
						var link = youtubeParser.GetContentDirectLink (videoId);
						if (link == null) {
							throw new InvalidDataException ("Unable to receive direct link");
						}
						linksQueue.Enqueue (link);
					} catch (Exception ex) {
						exceptions.Enqueue (ex);
					}
				}));
			}
			// The loop only starts the tasks; WaitAll then blocks until every one has finished.
			Parallel.ForEach (tasks, task => {
				task.Start ();
			});
			Task.WaitAll (tasks.ToArray ());
			if (linksQueue.Count == 0) {
				throw new AggregateException (exceptions);
			}
			return linksQueue;
		}

		private void ResetProgress (long bytesToDownload) {
			_bytesToDownload = bytesToDownload;
			_bytesDownloaded = 0;
			// Starting at -1 makes the first update, even at 0 percent, raise Progress.
			_bytesDownloadedInPercents = -1;
			Progress = 0.0;
		}

		private void UpdateProgress (long bytesDownloaded) {
			lock (_lock) {
				_bytesDownloaded += bytesDownloaded;
				// Rounds half up to a whole percent: 1234 of 10000 bytes gives (1234000 + 50000) /
				// 100000 = 12, and 1250 bytes gives 13.
				var newBytesDownloadedinPercents = (1000 * _bytesDownloaded + 5 * _bytesToDownload) / (10 * _bytesToDownload);
				// Only a rise in the rounded percentage is published, as a fraction such as 0.12.
				if (newBytesDownloadedinPercents > _bytesDownloadedInPercents) {
					_bytesDownloadedInPercents = newBytesDownloadedinPercents;
					Progress = _bytesDownloadedInPercents / 100.0;
				}
			}
		}

		private void OnPropertyChanged (string fieldName) {
			if (PropertyChanged != null) {
				PropertyChanged (this, new PropertyChangedEventArgs (fieldName));
			}
		}
	}
}
