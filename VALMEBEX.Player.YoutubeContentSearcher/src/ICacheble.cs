/*
 * Single-method contract for dropping cached data, used by fingerprint providers.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher
{
	public interface ICacheble
	{
		void ClearCache();
	}
}
