/*
 * Scores how far apart two integer fingerprints are, from 0 for a full match to 1 for no match.
 * Compare takes the shorter array as the reference. BuildMap then lists, for each short value, the
 * positions in the longer array that hold exactly the same value. FindMaxLengthSimilarityBlocks
 * walks that map for the longest chain of matches in increasing long order, and the share of short
 * positions left out of it is the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public class FingerprintComparer : IFingerprintsComparer
	{
		public float Compare(object firstFingerprint, object secondFingerprint)
		{
			var firstIntFingerprint = firstFingerprint as int[];
			var secondIntFingerprint = secondFingerprint as int[];

			// Both arguments must be int arrays; anything else, null included, throws
			// ArgumentException.
			if (firstIntFingerprint == null || secondIntFingerprint == null)
				throw new ArgumentException();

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

			var shortLength = shortFingerprint.Length;

			var maxComparedLength = FindMaxLengthSimilarityBlocks(shortLength, map).Item1.Sum();

			// For example, 3 of 4 short values matched gives 1 - 3/4 = 0.25. An empty shorter
			// array makes this 0/0 in float arithmetic, which is NaN.
			return 1.0f - (float)maxComparedLength / (float)shortLength;
		}

		/// <summary>
		/// Tries each short start index i and chains matches forward. Outside a block it takes the
		/// first long position after the last one used. Inside a block it extends only by the next
		/// long position, and on a break it retries the same short position outside a block.
		/// Positions with no match are skipped. For example, map [1],[2],[4] chains 1 and 2,
		/// restarts at 4, and gives 3.
		/// </summary>
		private Tuple<int[], int[]> FindMaxLengthSimilarityBlocks(int shortLength, int[][] map)
		{
			var currentMaxLength = 0;

			for (var i = 0; i < shortLength; i++)
			{
				var currentLength = 0;
				var lastIdx = -1;
				var currentBlock = false;
				for (var j = i; j < shortLength; j++)
				{
					if (map[j].Length == 0)
						continue;

					if (!currentBlock)
					{
						for (var mapIdx = 0; mapIdx < map[j].Length; mapIdx++)
						{
							if (lastIdx < map[j][mapIdx])
							{
								lastIdx = map[j][mapIdx];

								currentLength++;
								currentBlock = true;
								break;
							}
						}
					}
					else
					{
						if (map[j].Contains(lastIdx + 1))
						{
							lastIdx++;
							currentLength++;
						}
						else
						{
							currentBlock = false;
							j--;
						}
					}
				}

				if (currentLength <= currentMaxLength)
					continue;

				currentMaxLength = currentLength;
			}

			var length = currentMaxLength;
			var lostInTheLength = shortLength - length;

			return new Tuple<int[], int[]>(new[] { length }, new[] { lostInTheLength });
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
			var differenceInt = (uint)(value1 ^ value2);

			var result = 0;
			while (differenceInt != 0)
			{
				if ((differenceInt & 1) != 0)
					++result;

				differenceInt >>= 1;
			}

			return result;
		}

		private bool CheckIsSimilar(int value1, int value2)
		{
			// Only identical values count as similar here, while MsbdFingerprintComparer allows a
			// bit tolerance.
			return ComputeBitsDifference(value1, value2) == 0;
		}
	}
}
