/*
 * Obtains a LocalEntry track for an entry, and exposes a Progress value along with
 * INotifyPropertyChanged events for observers.
 */
using System.ComponentModel;
using VALMEBEX.Player.YoutubeContentSearcher.Entries;

namespace VALMEBEX.Player.YoutubeContentSearcher.Fingerprints
{
	public interface ITrackProvider : INotifyPropertyChanged
	{
		double Progress { get; }
		LocalEntry ObtainTrack(IEntry entry);
	}
}
