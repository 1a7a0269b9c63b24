/*
 * Declares IStandardEntry, an interface that adds no members to IEntry.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public interface IStandardEntry : IEntry
	{
	}
}
