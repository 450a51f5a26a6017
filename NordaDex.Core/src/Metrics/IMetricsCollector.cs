using System.Collections.Generic;

namespace NordaDex.Core.Metrics
{
    public interface IMetricsCollector
    {
        /// <param name="metricsType">metrics type</param>
        /// <param name="metricsData">metrics contents</param>
        void Collect(string metricsType, IDictionary<string, string> metricsData = null, bool alwaysSend = false);

        /// <summary>
        /// Same as Collect but blocks until the data is sent. alwaysSend sends even while
        /// collection is disabled.
        /// </summary>
        void CollectSync(string metricsType, IDictionary<string, string> metricsData = null, bool alwaysSend = false);

        void Enable();

        void Disable();
    }
}
