/*
 * Groups the seven per-area contexts. DefaultPaidFeaturesContext and DefaultSearchContext take
 * this interface and read other contexts through it.
 */
using System;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IApplicationContext : IDisposable
    {
        IGlobalContext GlobalContext { get; }

        ISearchContext SearchContext { get; }

        IDownloadContext DownloadContext { get; }

        IPlaybackContext PlaybackContext { get; }

        IHistoryContext HistoryContext { get; }

        IStatisticsContext StatisticsContext { get; }

        IPaidFeaturesContext PaidFeaturesContext { get; }
    }
}
