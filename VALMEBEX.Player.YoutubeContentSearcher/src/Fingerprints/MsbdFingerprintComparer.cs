/*
 * Scores the distance between two integer fingerprints while allowing bit noise and small timing
 * drift. BuildMap lists, for each short value, the long positions within nBitsTreshold differing
 * bits. FindMaxLengthSimilarityBlocks slides the short array along the long one, first in steps of
 * 10 and then one by one near the best coarse offset, and counts matches at each offset with
 * GetMaxSimilarityForIndex. The unmatched share is divided by fGoodValuesKoeffNeeded, so results
 * can exceed 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public class MsbdFingerprintComparer : IFingerprintsComparer
	{
		public float Compare(object firstFingerprint, object secondFingerprint)
		{
			// A null argument throws ArgumentNullException and a non-int[] argument throws
			// InvalidCastException, each naming the argument.
			if (firstFingerprint == null)
				throw new ArgumentNullException("firstFingerprint");

			if (secondFingerprint == null)
				throw new ArgumentNullException("secondFingerprint");

			var firstIntFingerprint = firstFingerprint as int[];
			var secondIntFingerprint = secondFingerprint as int[];

			if (firstIntFingerprint == null)
				throw new InvalidCastException("firstFingerprint");

			if (secondIntFingerprint == null)
				throw new InvalidCastException("secondFingerprint");

			int[] longFingerprint, shortFingerprint;
			if (firstIntFingerprint.Length >= secondIntFingerprint.Length)
			{
				longFingerprint = firstIntFingerprint;
				shortFingerprint = secondIntFingerprint;
			}
			else
			{
				longFingerprint = secondIntFingerprint;
				shortFingerprint = firstIntFingerprint;
			}

			var map = BuildMap(longFingerprint, shortFingerprint);
			var maxSimilarityLength = FindMaxLengthSimilarityBlocks(map, shortFingerprint.Length, longFingerprint.Length);
			// For example, 45 of 100 short values matched gives 1 - 0.45 = 0.55, and 0.55 / 0.6 is
			// about 0.92.
			var result = 1.0f - maxSimilarityLength / (float)shortFingerprint.Length;
			result /= fGoodValuesKoeffNeeded;
			return result;
		}

		/// <summary>
		/// Aligns short position i with long position longIndex + i. If the map lacks that
		/// position, it tries offsets +1, -1, +2 and -2 in that order, and on a hit it keeps the
		/// shifted offset for the rest of the walk, which lets gradual drift be followed. A
		/// negative longIndex skips the short positions that would fall before the long array.
		/// </summary>
		private int GetMaxSimilarityForIndex(int[][] map, int longIndex, int longLength)
		{
			var curSimilarity = 0;
			var shortStartIdx = 0;

			if (longIndex < 0)
				shortStartIdx = longIndex * -1;

			var shortFinishIdx = map.Length;
			// The end is clipped by the starting alignment; for example, 100 short values at
			// offset 30 against 120 long values stop before short index 90.
			if (shortFinishIdx + longIndex > longLength)
				shortFinishIdx = longLength - longIndex;

			for (var i = shortStartIdx; i < shortFinishIdx; i++)
			{
				if (map[i].Contains(longIndex + i))
				{
					curSimilarity++;
					continue;
				}

				if (map[i].Contains(longIndex + i + 1))
				{
					curSimilarity++;
					longIndex++;
					continue;
				}

				if (map[i].Contains(longIndex + i - 1))
				{
					curSimilarity++;
					longIndex--;
					continue;
				}

				if (map[i].Contains(longIndex + i + 2))
				{
					curSimilarity++;
					longIndex += 2;
					continue;
				}

				if (map[i].Contains(longIndex + i - 2))
				{
					curSimilarity++;
					longIndex -= 2;
					continue;
				}
			}

			return curSimilarity;
		}

		public int FindMaxLengthSimilarityBlocks(int[][] map, int shortLength = 100, int longLength = 100)
		{
			var maxSimilarity = 0;
			var maxIdx = 0;

			const int indexStep = 10;
			// The coarse range starts at minus the 40 percent share of the short length, so the
			// short array may hang off the front, and it ends at the long length minus 60 percent
			// of the short length.
			var shortStartIdx = -1 * (int)((1.0f - fGoodValuesKoeffNeeded) * shortLength);
			var shortFinishIdx = longLength - (int)(fGoodValuesKoeffNeeded * shortLength);

			for (var i = shortStartIdx; i < shortFinishIdx; i += indexStep)
			{
				var curSimilarity = GetMaxSimilarityForIndex(map, i, longLength);
				if (maxSimilarity < curSimilarity)
				{
					maxSimilarity = curSimilarity;
					maxIdx = i;
				}
			}

			// A coarse winner sits a multiple of 10 from the start, so the remainder is 0 and the
			// fine pass covers maxIdx - 10 to maxIdx + 9; a best coarse offset of 20, for example,
			// is rechecked from 10 to 29.
			shortStartIdx = maxIdx - (maxIdx - shortStartIdx) % indexStep - indexStep;
			shortFinishIdx = shortStartIdx + indexStep * 2;

			for (var i = shortStartIdx; i < shortFinishIdx; i++)
			{
				var curSimilarity = GetMaxSimilarityForIndex(map, i, longLength);
				if (maxSimilarity < curSimilarity)
				{
					maxSimilarity = curSimilarity;
					maxIdx = i;
				}
			}

			return maxSimilarity;
		}

		private int[][] BuildMap(int[] longFingerprint, int[] shortFingerprint)
		{
			var map = new int[shortFingerprint.Length][];

			for (var i = 0; i < map.Length; i++)
			{
				var similarIndices = new List<int>();
				for (var j = 0; j < longFingerprint.Length; j++)
				{
					if (!CheckIsSimilar(longFingerprint[j], shortFingerprint[i]))
						continue;

					similarIndices.Add(j);
				}

				map[i] = similarIndices.ToArray();
			}

			return map;
		}

		private int ComputeBitsDifference(int value1, int value2)
		{
			// Counts the bits set in the XOR, which is the number of differing bits; for example,
			// 1011 and 0001 in binary differ in 2.
			var differenceInt = (uint)(value1 ^ value2);
			return
				0 +
				  ((int)differenceInt & 1) + ((int)(differenceInt >> 1) & 1) + ((int)(differenceInt >> 2) & 1) + ((int)(differenceInt >> 3) & 1) +
				  ((int)(differenceInt >> 4) & 1) + ((int)(differenceInt >> 5) & 1) + ((int)(differenceInt >> 6) & 1) + ((int)(differenceInt >> 7) & 1) +
				  ((int)(differenceInt >> 8) & 1) + ((int)(differenceInt >> 9) & 1) + ((int)(differenceInt >> 10) & 1) + ((int)(differenceInt >> 11) & 1) +
				  ((int)(differenceInt >> 12) & 1) + ((int)(differenceInt >> 13) & 1) + ((int)(differenceInt >> 14) & 1) + ((int)(differenceInt >> 15) & 1) +
				  ((int)(differenceInt >> 16) & 1) + ((int)(differenceInt >> 17) & 1) + ((int)(differenceInt >> 18) & 1) + ((int)(differenceInt >> 19) & 1) +
				  ((int)(differenceInt >> 20) & 1) + ((int)(differenceInt >> 21) & 1) + ((int)(differenceInt >> 22) & 1) + ((int)(differenceInt >> 23) & 1) +
				  ((int)(differenceInt >> 24) & 1) + ((int)(differenceInt >> 25) & 1) + ((int)(differenceInt >> 26) & 1) + ((int)(differenceInt >> 27) & 1) +
				  ((int)(differenceInt >> 28) & 1) + ((int)(differenceInt >> 29) & 1) + ((int)(differenceInt >> 30) & 1) + ((int)(differenceInt >> 31) & 1);
		}

		private bool CheckIsSimilar(int value1, int value2)
		{
			return ComputeBitsDifference(value1, value2) <= nBitsTreshold;
		}

		/// <summary>
		/// The same fraction also sets the coarse search bounds and is the divisor of the final
		/// score.
		/// </summary>
		public float fGoodValuesKoeffNeeded = 0.6f; // approxymate value of max result.length comparison
		public int nBitsTreshold = 5; // maximum difference between two values to be considered equal
	}
}
