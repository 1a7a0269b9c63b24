/*
 * Scores how similar two fingerprints are, taken as untyped objects, and returns the score as a
 * float.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public interface IFingerprintsComparer
	{
		float Compare(object firstFingerprint, object secondFingerprint);
	}
}
