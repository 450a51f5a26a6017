/*
 * Shared send path for metrics collectors: subclasses own the enabled flag and may add fields
 * through the OnCollect hooks before the event goes to the quality-stats library. Collect hands
 * the event over without waiting, while CollectSync waits for the send status and logs success or
 * failure. Neither method throws; exceptions from the hooks or the library are logged.
 */
using NordaDex.Core.Ioc;
using NordaDex.Core.Logging;
using NordaDex.Core.Metrics;
using NordaDex.Metrics;
using System;
using System.Collections.Generic;

namespace NordaDex.Common.Metrics
{
    public abstract class MetricsCollectorBase : IMetricsCollector
    {
        protected const string REGISTRY_KEY = "metrics";
        private readonly EvritraQualityStats qsLibrary;

        public abstract void Disable();
        public abstract void Enable();
        protected bool IsEnable { get; set; }

        public MetricsCollectorBase(string appName, string metricsId, string metricsKey)
        {
            try
            {
                // If construction fails, qsLibrary stays null, and later events are skipped or
                // reported as failed.
                qsLibrary = new EvritraQualityStats(appName, metricsKey,metricsId);
            }
            catch (Exception ex)
            {
                Logger.Exception("the Mectrics failed initialize.", ex);
            }
        }

        public void Collect(string metricsType, IDictionary<string, string> metricsData,bool alwaysSend)
        {
            // A disabled collector drops events unless alwaysSend forces them out.
            if(!IsEnable && !alwaysSend)
            {
                return;
            }

            if (metricsData == null)
            {
                // A null dictionary is replaced so the hooks can add fields.
                metricsData = new Dictionary<string, string>();
            }

            try
            {
                OnCollect(metricsData);
                qsLibrary?.LogEvent(metricsType, metricsData);
            }
            catch (Exception ex)
            {
                Logger.Exception("Exception was happened in Collect", ex);
            }
        }

        public void CollectSync(string metricsType, IDictionary<string, string> metricsData, bool alwaysSend)
        {
            if (!IsEnable && !alwaysSend)
            {
                return;
            }

            if (metricsData == null)
            {
                metricsData = new Dictionary<string, string>();
            }

            try
            {
                OnCollectSync(metricsData);
                LogEventStatus? status = qsLibrary?.LogEventWaited(metricsType, metricsData);
                // With a null library the status is null, which takes the failure branch and logs
                // an empty status code.
                if (status == LogEventStatus.SuccessfullySent)
                {
                    Logger.Info($"Success to report this metric event {metricsType}");
                }
                else
                {
                    Logger.Info($"Failed to report this metric event {metricsType}, status code {status}");
                }
            }
            catch (Exception ex)
            {
                Logger.Exception("Exception was happened in CollectSync", ex);
            }
        }

        protected virtual void OnCollect(IDictionary<string, string> metricsData)
        {
        }

        protected virtual void OnCollectSync(IDictionary<string, string> metricsData)
        {
        }
    }
}
