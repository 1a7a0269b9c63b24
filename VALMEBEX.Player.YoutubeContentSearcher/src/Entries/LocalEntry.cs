/*
 * A track file on disk with its length and path, both set once in the constructor and read-only
 * from outside.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public class LocalEntry
	{
		public LocalEntry(int trackLength, string trackPath)
		{
			TrackLength = trackLength;
			TrackPath = trackPath;
		}

		public int TrackLength { get; private set; }
		public string TrackPath { get; private set; }
	}
}
