/*
 * Static metrics facade over two collectors resolved in Initialize: the default IMetricsCollector
 * and one registered under the key "upe". Play events go to the keyed collector, while UI and
 * launch events go to the default one. Enable and Disable switch both. Until Initialize runs,
 * every call is a no-op.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NordaDex.Core.Ioc;

namespace NordaDex.Core.Metrics
{
    public static class MetricsCollector
    {
        private static IMetricsCollector metricsCollector;
        private static IMetricsCollector upeMetricsCollector;

        public static void Initialize()
        {
            metricsCollector = ServiceLocator.Current.GetInstance<IMetricsCollector>();
            upeMetricsCollector = ServiceLocator.Current.GetInstance<IMetricsCollector>("upe");
        }

        public static void CollectUIMetrics(string type, Dictionary<string, object> data)
        {
            if (string.IsNullOrEmpty(type))
            {
                throw new ArgumentNullException(nameof(type));
            }

            // Drops the "type" entry and casts each value through dynamic to string, so values
            // must be strings at runtime; for example, {type: "click", button: "ok"} becomes
            // {button: "ok"}.
            var dataDictionary = data.Where(m => m.Key != "type").Select(m => new KeyValuePair<string, string>(m.Key, (dynamic)m.Value)).ToDictionary(m => m.Key, m => m.Value);

            metricsCollector?.Collect(type, dataDictionary);
        }

        public static void CollectPlayMetricsToUpe(string gameName, string libraryName, string gameIdInLibrary)
        {
            var dataDictionary = new Dictionary<string, string>()
            {
                { "GameName", gameName },
                { "LibraryName", libraryName },
                { "GameIdInLibrary", gameIdInLibrary },
            };

            // Sent under the fixed metric type "ArenaLaunchGame", with the three values keyed by
            // name.
            upeMetricsCollector?.Collect("ArenaLaunchGame", dataDictionary);
        }

        public static void CollectArenaLaunchMetrics()
        {
            metricsCollector?.Collect("Launches", null);
        }

        public static void Enable()
        {
            metricsCollector?.Enable();
            upeMetricsCollector?.Enable();
        }

        public static void Disable()
        {
            metricsCollector?.Disable();
            upeMetricsCollector?.Disable();
        }
    }
}
