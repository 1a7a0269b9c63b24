/*
 * Holds statistics collection and experiment data. UserId also feeds the payment link parameters
 * built in DefaultPaidFeaturesContext.
 */
using VALMEBEX.Player.SCollector;
using System;

namespace VALMEBEX.Player.UI.Contexts
{
    public interface IStatisticsContext
    {
        IStatisticsCollector Collector { get; }

        Guid UserId { get; }

        bool IsFirstStart { get; }

        ExperimentCase CurrentCase { get; }

        string ExperimentName { get; }
    }
}
