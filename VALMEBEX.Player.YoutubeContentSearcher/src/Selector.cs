/*
 * Picks the video candidate that best matches a reference track. It fingerprints the reference
 * once, then fingerprints the candidates in order and hands each one to a FingerprintsAccumulator
 * until the accumulator returns a satisfying entry. A candidate whose fingerprint computation
 * throws is skipped. When no candidate satisfies, the first candidate is returned, tagged
 * Youtube3x3Failed. All three collaborators are required and are reused on every call.
 */
using VALMEBEX.Player.YoutubeContentSearcher.Entries;
using VALMEBEX.Player.YoutubeContentSearcher.Fingerprints;
using System;
using System.ComponentModel;

namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public class Selector : ISelector, INotifyPropertyChanged
	{
		#region Public constructor

		public Selector(IFingerprintsProvider fingerprintsProvider, IFingerprintsComparer fingerprintsComparer, IProcessingContext processingContext)
		{
			if (fingerprintsProvider == null)
				throw new ArgumentNullException("fingerprintsProvider");

			if (fingerprintsComparer == null)
				throw new ArgumentNullException("fingerprintsComparer");

			if (processingContext == null)
				throw new ArgumentNullException("processingContext");

			_fingerprintsProvider = fingerprintsProvider;
			_fingerprintsComparer = fingerprintsComparer;
			_processingContext = processingContext;
		}

		#endregion

		#region ISelector members

		public virtual YoutubeVideoEntry Select(IStandardEntry standardEntry, YoutubeVideoEntry[] youtubeVideoEntries)
		{
			// An empty array is rejected with the same exception as null, so the fallback below
			// can always index [0].
			if (youtubeVideoEntries == null || youtubeVideoEntries.Length == 0)
				throw new ArgumentNullException("youtubeVideoEntries");

			FingerprintsAccumulator fingerprintsAccumulator = new FingerprintsAccumulator(_fingerprintsComparer, 1f);

			// Process standard entry if not null
			if (standardEntry != null)
			{
				// Compute audio fingerprint
				fingerprintsAccumulator.StandardFingerprint = _fingerprintsProvider.ComputeFingerprint(standardEntry);
			}

			// Process youtube entries
			foreach (var youtubeVideoEntry in youtubeVideoEntries)
			{
				// Called once per candidate, before its fingerprint is computed, so the context is
				// consulted even for entries that later fail.
				_processingContext.CheckProcessState();

				object youtubeEntryFingerprint = null;
				// Check exception
				try
				{
					youtubeEntryFingerprint = _fingerprintsProvider.ComputeFingerprint(youtubeVideoEntry);
				}
				catch
				{
					// Next entry
					continue;
				}

				// Check if we need to stop
				IEntry criteriaSatisfyingEntry = fingerprintsAccumulator.CheckAndAccumulate(youtubeVideoEntry, youtubeEntryFingerprint);
				EntriesAnalyzed++;

				// Check out result and stop if we found what we want
				if (criteriaSatisfyingEntry != null)
					return criteriaSatisfyingEntry as YoutubeVideoEntry;
			}

			// The first entry is returned even if its own fingerprint computation failed.
			youtubeVideoEntries[0].ContentSelectorInfo = ContentSelectorInfo.Youtube3x3Failed;

			// Return first inputVideoEntry in that case
			return youtubeVideoEntries[0];
		}
		
		int _entriesAnalyzed;
		public int EntriesAnalyzed
		{
			get
			{
				return _entriesAnalyzed;
			}
			private set
			{
				if (_entriesAnalyzed == value)
					return;
				_entriesAnalyzed = value;
				OnPropertyChanged("EntriesAnalyzed");				
			}
		}

		#endregion

		#region Private fields

		private IFingerprintsProvider _fingerprintsProvider;
		private IFingerprintsComparer _fingerprintsComparer;
		private IProcessingContext _processingContext;

		#endregion

		#region INotifyPropertyChanged members

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string fieldName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(fieldName));
		}

		#endregion
	}
}
