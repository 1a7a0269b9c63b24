/*
 * Names why a paid-feature dialog is asked for. The track-limit dialog takes the number of tracks
 * to unlock, so each trigger is that number.
 */
namespace VALMEBEX.Player.UI
{
    public static class PaidFeaturesChecker
    {
        public static class TriggerType
        {
            /// <summary>
            /// One track's download found no free slot.
            /// </summary>
            public const int DownloadLimitHit = 1;
        }
    }
}
