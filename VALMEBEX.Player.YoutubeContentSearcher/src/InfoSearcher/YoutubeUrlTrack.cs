/*
 * Player track identified by a YouTube video id; VideoId calls OnPropertyChanged only when the
 * value actually differs, so repeated identical assignments stay silent.
 */
using VALMEBEX.Player.InfoSearch.Models;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.YoutubeContentSearcher.InfoSearcher
{
	public class YoutubeUrlTrack : Track, IYoutubeUrlTrack
	{
		private string _videoId;
		public string VideoId
		{
			get
			{
				return _videoId;
			}

			set
			{
				if (_videoId == value)
					return;

				_videoId = value;
				OnPropertyChanged("VideoId");
			}
		}
	}
}
