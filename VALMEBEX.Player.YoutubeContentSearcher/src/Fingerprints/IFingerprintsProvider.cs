/*
 * Computes an untyped fingerprint object for an entry; providers also implement ICacheble.
 */
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public interface IFingerprintsProvider : ICacheble
	{
		object ComputeFingerprint(IEntry entry);
	}
}
