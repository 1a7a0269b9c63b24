/*
 * Labels kept in each entry's ContentSelectorInfo property; None, the first member, is the default
 * value.
 */
namespace VALMEBEX.Player.YoutubeContentSearcher.Entries
{
	public enum ContentSelectorInfo
	{
		None,
		Vkontakte,
		YoutubetWithStandard,
		Youtube3x3,
		Youtube3x3Failed,
		YoutubeFirstRecord,
		YoutubeUseFirstIfCanBuy,
		NoMatch,
		NotYoutubeVideoEntryUsed
	}
}
