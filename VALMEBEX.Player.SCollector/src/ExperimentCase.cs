/*
 * Experiment variants, parsed from registry settings and sent with every event.
 */
namespace VALMEBEX.Player.SCollector
{
    public enum ExperimentCase
    {
        TenDollarPrice,
        First,
        A
    }
}
