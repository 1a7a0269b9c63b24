/*
 * Stand-in for the SimMetrics library: the string metrics the code calls, under the namespaces it
 * imports, handing on to the served SimMetrics.Net package.
 */
namespace SimMetricsApi
{
    public abstract class AbstractStringMetric
    {
        public abstract double GetSimilarity(string firstWord, string secondWord);
    }
}

namespace SimMetricsMetricUtilities
{
    using SimMetricsApi;

    public class Levenstein : AbstractStringMetric
    {
        private readonly SimMetrics.Net.Metric.Levenstein _metric = new SimMetrics.Net.Metric.Levenstein();

        public override double GetSimilarity(string firstWord, string secondWord)
        {
            return _metric.GetSimilarity(firstWord, secondWord);
        }
    }

    public class SmithWaterman : AbstractStringMetric
    {
        private readonly SimMetrics.Net.Metric.SmithWaterman _metric = new SimMetrics.Net.Metric.SmithWaterman();

        public override double GetSimilarity(string firstWord, string secondWord)
        {
            return _metric.GetSimilarity(firstWord, secondWord);
        }
    }
}
