/*
 * Orders YouTube candidates best first by a weighted score. The weights are title similarity 0.4,
 * duration closeness 0.1, CanBuyContent 0.1, search position 0.2 and trusted words 0.2, and they
 * sum to 1. Totals within 0.05 of each other compare as equal. entriesCount scales the search
 * position, so the first result scores 1 and index entriesCount - 1 scores 0.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher.YoutubeSorted
{
	internal class YoutubeVideoEntryComparer : IComparer<YoutubeVideoEntry>
	{
		public const double TitleSimilarityThreshold = 0.5;
		public const long DurationDifferenceThreshold = 60;

		private const double TotalSimilarityEpsilon = 0.05;

		private const double TitleSimilarityWeight = 0.4;
		private const double DurationSimilarityWeight = 0.1;
		private const double CanBuyContentWeight = 0.1;
		private const double SearchRelevanceWeight = 0.2;
		private const double HasTrustedWordsWeight = 0.2;

		private readonly int _entriesCount;

		public YoutubeVideoEntryComparer(int entriesCount)
		{
			_entriesCount = entriesCount;
		}

		public int Compare(YoutubeVideoEntry first, YoutubeVideoEntry second)
		{
			var firstTitleSimilarity = GetTitleSimilarity(first);
			var firstDurationSimilarity = GetDurationSimilarity(first);
			var firstCanBuyContentPresence = GetCanBuyContentPresence(first);
			var firstSearchRelevance = GetSearchRelevance(first);
			var firstHasTrustedWords = GetHasTrustedWords(first);

			var firstWeightedTotalSimilarity =
				TitleSimilarityWeight * firstTitleSimilarity +
				DurationSimilarityWeight * firstDurationSimilarity +
				CanBuyContentWeight * firstCanBuyContentPresence +
				SearchRelevanceWeight * firstSearchRelevance +
				HasTrustedWordsWeight * firstHasTrustedWords;

			var secondTitleSimilarity = GetTitleSimilarity(second);
			var secondDurationSimilarity = GetDurationSimilarity(second);
			var secondCanBuyContentPresence = GetCanBuyContentPresence(second);
			var secondSearchRelevance = GetSearchRelevance(second);
			var secondHasTrustedWords = GetHasTrustedWords(second);

			var secondWeightedTotalSimilarity =
				TitleSimilarityWeight * secondTitleSimilarity +
				DurationSimilarityWeight * secondDurationSimilarity +
				CanBuyContentWeight * secondCanBuyContentPresence +
				SearchRelevanceWeight * secondSearchRelevance +
				HasTrustedWordsWeight * secondHasTrustedWords;

			// For example, title 0.9, 30 off, purchasable, first of 10 and trusted words gives
			// 0.36 + 0.05 + 0.1 + 0.2 + 0.2 = 0.91. Title 0.8, exact duration, last of 10 and no
			// flags gives 0.32 + 0.1 = 0.42, so the first candidate gets -1 and sorts ahead.
			if (IsInEpsilonNeighborhood(
				firstWeightedTotalSimilarity, secondWeightedTotalSimilarity, TotalSimilarityEpsilon))
			{
				return 0;
			}
			else if (firstWeightedTotalSimilarity > secondWeightedTotalSimilarity)
			{
				return -1;
			}
			else
			{
				return 1;
			}
		}

		private static bool IsInEpsilonNeighborhood(double x, double y, double epsilon)
		{
			return Math.Abs(x - y) <= epsilon;
		}

		private double GetTitleSimilarity(YoutubeVideoEntry entry)
		{
			return entry.TitleSimilarity;
		}

		private double GetDurationSimilarity(YoutubeVideoEntry entry)
		{
			// A difference of 0 scores 1, a difference of 30 scores 0.5, and 60 or more scores 0.
			var durationDifferenceFactor = entry.DurationDifference / (double)DurationDifferenceThreshold;
			if (durationDifferenceFactor > 1.0)
				durationDifferenceFactor = 1.0;

			return 1.0 - durationDifferenceFactor;
		}

		private double GetCanBuyContentPresence(YoutubeVideoEntry entry)
		{
			return entry.CanBuyContent ? 1.0 : 0;
		}

		private double GetSearchRelevance(YoutubeVideoEntry entry)
		{
			// entriesCount must be above 1 for this to be a number, since 1 gives a zero divisor.
			var factor = entry.SearchResultIndex / (double)(_entriesCount - 1);
			return 1.0 - factor;
		}

		private double GetHasTrustedWords(YoutubeVideoEntry entry)
		{
			return entry.HasTrustedWords ? 1.0 : 0.0;
		}
	}
}
