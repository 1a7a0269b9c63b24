/*
 * Player track interface extended with the YouTube video id it was built from.
 */
namespace VALMEBEX.Player.PluginCommons
{
	public interface IYoutubeUrlTrack : ITrack
	{
		string VideoId { get; }
	}
}
